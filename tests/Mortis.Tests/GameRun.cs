using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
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

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern void SDL_PumpEvents();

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

        /// <summary>
        /// Points at a world position and holds the left button down on the X display for one step
        /// (SDL learns of the pointer from its events, MonoGame reads the button from the display).
        /// </summary>
        public static void Click(MortisGame game, Vector2 world)
        {
            Vector2 screen = Level(game).camera.WorldToCamera(world);
            Mouse.SetPosition((int)screen.X, (int)screen.Y);
            IntPtr display = XOpenDisplay(null);
            XTestFakeButtonEvent(display, 1, true, 0);
            XFlush(display);
            System.Threading.Thread.Sleep(50);
            SDL_PumpEvents();
            Step(game, 1);
            XTestFakeButtonEvent(display, 1, false, 0);
            XCloseDisplay(display);
        }

        public static T Get<T>(MortisLevel level, string key) where T : MortisObject
        {
            return (T)level.ObjectRegister[key];
        }
    }
}
