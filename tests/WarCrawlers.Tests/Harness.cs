using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Input;
using WarCrawlers;
using WarCrawlers.Input;
using WarCrawlers.Settings;
using Xunit;

// One game window at a time: every test class joins this collection, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarCrawlers.Tests
{
	/// <summary>
	/// Starts the game as Program.Main does, on the Xvfb display of .ci/setup/warcrawlers.sh, and
	/// steps it frame by frame. Keys go into MonoGame's own keyboard list, as the SDL window's key
	/// events would put them.
	/// </summary>
	public sealed class Harness : IDisposable
	{
		[DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

		static readonly List<Keys> _keys;

		static Harness()
		{
			setenv("DISPLAY", Environment.GetEnvironmentVariable("WARCRAWLERS_DISPLAY") ?? ":91", 1);
			setenv("ALSOFT_DRIVERS", "null", 1);
			setenv("SDL_AUDIODRIVER", "dummy", 1);
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			_keys = new List<Keys>();
		}

		public MainGame Game { get; private set; }

		public Bismuth.Framework.Scenes.Scene Scene { get { return Game.SceneManager.CurrentScene; } }

		/// <summary>Writes the shipped defaults back and drops the saved slots (earlier tests save settings and slots).</summary>
		public static void ResetSettings()
		{
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			if (Directory.Exists("Saves"))
				Directory.Delete("Saves", true);
			Configuration.Save(Configuration.CreateDefault());
			GameConfiguration.Save(GameConfiguration.CreateDefault());
			PlayerInputConfiguration.Players = PlayerInputConfiguration.CreateDefault();
			PlayerInputConfiguration.Save();
		}

		public Harness(bool test = false)
		{
			Game = new MainGame();
			// One update per step: a fixed time step would run catch-up updates after a slow frame
			// and see a pressed key twice. The sleep keeps game time near real frames.
			Game.IsFixedTimeStep = false;
			if (test)
				Game.IsTest = true;
			typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { _keys });
			_keys.Clear();
			Step(2);
		}

		public void Step(int frames = 1)
		{
			for (int i = 0; i < frames; i++)
			{
				System.Threading.Thread.Sleep(15);
				Game.RunOneFrame();
			}
		}

		public void Hold(params Keys[] keys) { _keys.AddRange(keys); }

		public void Release() { _keys.Clear(); }

		/// <summary>Presses and releases the keys, one frame each.</summary>
		public void Press(params Keys[] keys)
		{
			Hold(keys);
			Step();
			Release();
			Step();
		}

		/// <summary>Frames for a fade transition (50 frames) and a little more.</summary>
		public void Fade() { Step(70); }

		public bool IsExiting
		{
			get
			{
				// Game.Exit asks the platform to stop; the SDL platform counts the request.
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
				object platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", flags).GetValue(Game);
				return (int)platform.GetType().GetField("_isExiting", flags).GetValue(platform) > 0;
			}
		}

		public void Dispose() { Release(); Game.Dispose(); }
	}
}
