using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Mortis.src;
using Mortis.src.GameStates;
using Xunit;

// One game window at a time, and the level files are found from the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mortis.Tests
{
    /// <summary>
    /// Starts the game as Program does, on the Xvfb display :95 that .ci/setup/mortis.sh starts,
    /// with the working directory beside the copied Resources, and steps its level.
    /// </summary>
    static class GameRun
    {
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static MortisGame Start()
        {
            setenv("DISPLAY", ":95", 1);
            setenv("ALSOFT_DRIVERS", "null", 0);
            Directory.SetCurrentDirectory(System.IO.Path.Combine(AppContext.BaseDirectory, "Resources"));
            MortisGame game = new MortisGame();
            game.RunOneFrame();
            return game;
        }

        public static MortisLevel Level(MortisGame game)
        {
            return game.LevelManager.CurrentLevel;
        }

        public static void Step(MortisGame game, int frames)
        {
            GameTime time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
            for (int i = 0; i < frames; i++)
                Level(game).Update(time, false, false);
        }

        public static T Get<T>(MortisLevel level, string key) where T : MortisObject
        {
            return (T)level.ObjectRegister[key];
        }
    }
}
