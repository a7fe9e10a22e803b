using System.Reflection;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Actors;
using WarCrawlers.Input;
using WarCrawlers.Scenes;
using WarCrawlers.Scenes.Settings;
using Xunit;

namespace WarCrawlers.Tests
{
	/// <summary>The game starts; title, credits and the settings scenes.</summary>
	public class StartTests
	{
		static string Selected(TitleScene title)
		{
			var item = (MenuItem)typeof(TitleScene).GetField("_selectedMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(title);
			return item.Name;
		}

		[Fact]
		public void TitleMenuMovesAndExitQuits()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				Assert.Same(h.Game.TitleScene, h.Scene);
				Assert.Equal("StartGameMenuItem", Selected(h.Game.TitleScene));
				h.Press(Keys.Down);
				Assert.Equal("SettingsMenuItem", Selected(h.Game.TitleScene));
				h.Press(Keys.Up);
				h.Press(Keys.Up);
				Assert.Equal("ExitGameMenuItem", Selected(h.Game.TitleScene));
				Assert.False(h.IsExiting);
				h.Press(Keys.Enter);
				Assert.True(h.IsExiting);
			}
		}

		[Fact]
		public void CreditsOpenFromTitleAndAnyKeyReturns()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				h.Press(Keys.Down);
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Fade();
				Assert.Same(h.Game.CreditsScene, h.Scene);
				h.Press(Keys.K);
				h.Fade();
				Assert.Same(h.Game.TitleScene, h.Scene);
			}
		}

		[Fact]
		public void GeneralSettingsAreSavedAndDefaultAsksFirst()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Fade();
				GeneralSettingsScene settings = h.Game.GeneralSettingsScene;
				Assert.Same(settings, h.Scene);
				h.Press(Keys.Right);            // credits 400 -> 450
				h.Press(Keys.Down);
				h.Press(Keys.Right);            // health points 50 -> 60
				h.Press(Keys.Down);
				h.Press(Keys.Left);             // speed 12 -> 11
				h.Press(Keys.Down);             // resolution
				h.Press(Keys.Right);            // 1280 x 720 -> 1600 x 900, applied on leaving
				h.Press(Keys.Down);             // full screen
				Assert.Equal(1600, h.Game.Graphics.PreferredBackBufferWidth);
				h.Press(Keys.Enter);            // full screen on
				Assert.True(h.Game.Graphics.IsFullScreen);
				h.Press(Keys.Down);             // music
				h.Press(Keys.Enter);            // music off
				Assert.False(settings.Menu.PlayMusic.Value);
				h.Press(Keys.Escape);           // back: saves
				h.Fade();
				Assert.Same(h.Game.TitleScene, h.Scene);
			}
			using (var h = new Harness())
			{
				Assert.Equal(450, h.Game.Game.BuildMenu.Credits);
				Assert.Equal(60f, h.Game.Game.Crawler.HealthPoints);
				Assert.Equal(11f, h.Game.Game.Crawler.MovementSpeed);
				Assert.False(h.Game.Configuration.Audio.IsMusicEnabled);
				Assert.Equal(1600, h.Game.Configuration.Video.Width);
				Assert.True(h.Game.Configuration.Video.IsFullScreen);
				Assert.True(h.Game.Graphics.IsFullScreen);
				GeneralSettingsScene settings = h.Game.GeneralSettingsScene;
				Assert.Equal(450, settings.Menu.Credits.Value);

				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Fade();
				for (int i = 0; i < 8; i++)
					h.Press(Keys.Down);         // past the last item into the bottom menu
				Assert.True(settings.IsInBottomMenu);
				h.Press(Keys.Right);            // Default
				h.Press(Keys.Enter);
				Assert.True(settings.IsMessageBoxOpen);
				Assert.Equal(450, settings.Menu.Credits.Value);
				h.Press(Keys.Left);             // Yes
				h.Press(Keys.Enter);
				Assert.False(settings.IsMessageBoxOpen);
				Assert.Equal(400, settings.Menu.Credits.Value);
				Assert.True(settings.Menu.PlayMusic.Value);
			}
		}

		[Fact]
		public void KeyboardSettingsRebindClearAndDefault()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Fade();
				for (int i = 0; i < 6; i++)
					h.Press(Keys.Down);         // Keyboard Settings
				h.Press(Keys.Enter);
				KeyboardSettingsScene keys = h.Game.KeyboardSettingsScene;
				Assert.Same(keys, h.Scene);
				h.Press(Keys.Up);               // player 2's menu, Clear
				h.Press(Keys.Up);               // player 2's K6
				h.Press(Keys.Enter);            // wait for a key
				h.Step();
				h.Press(Keys.Z);
				h.Press(Keys.Escape);           // back: saves PlayerInput.xml
				Assert.Same(h.Game.GeneralSettingsScene, h.Scene);
				Assert.Equal(new[] { Keys.Z }, PlayerInputConfiguration.Players[1].Action.Keyboard);
				h.Hold(Keys.Z);
				h.Step();
				Assert.Equal(0, PlayerInputConfiguration.Players[1].GetIndexOfPressedAction());  // the only key: first action
				h.Release();
				h.Step();

				PlayerInputConfiguration.Load();  // what the next start reads
				Assert.Equal(new[] { Keys.Z }, PlayerInputConfiguration.Players[1].Action.Keyboard);

				h.Press(Keys.Enter);            // Keyboard Settings again (the general menu kept its place)
				Assert.Same(keys, h.Scene);
				h.Press(Keys.Right);            // bottom menu: Default
				h.Press(Keys.Up);               // player 3's Clear
				h.Press(Keys.Enter);
				Assert.True(keys.IsMessageBoxOpen);
				h.Press(Keys.Left);
				h.Press(Keys.Enter);            // Yes: player 3's keys cleared
				h.Press(Keys.Escape);
				Assert.Null(PlayerInputConfiguration.Players[2].Up.Keyboard);
				Assert.Null(PlayerInputConfiguration.Players[2].Action.Keyboard);

				h.Press(Keys.Enter);
				h.Press(Keys.Right);            // Default
				h.Press(Keys.Enter);
				h.Press(Keys.Left);
				h.Press(Keys.Enter);            // Yes
				h.Press(Keys.Escape);
				Assert.Equal(new[] { Keys.R }, PlayerInputConfiguration.Players[2].Up.Keyboard);
				Assert.Null(PlayerInputConfiguration.Players[1].Action.Keyboard);
			}
		}

		[Fact]
		public void ControllerSettingsPickSticks()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				h.Press(Keys.Down);
				h.Press(Keys.Enter);
				h.Fade();
				for (int i = 0; i < 7; i++)
					h.Press(Keys.Down);         // Controller Settings
				h.Press(Keys.Enter);
				Assert.Same(h.Game.ControllerSettingsScene, h.Scene);
				h.Press(Keys.Up);               // player 2, Rotation
				h.Press(Keys.Enter);            // Right -> Left
				h.Press(Keys.Up);               // Movement
				h.Press(Keys.Enter);            // Left -> Right
				h.Press(Keys.Escape);
				Assert.Same(h.Game.GeneralSettingsScene, h.Scene);
				PlayerInputConfiguration.Load();
				Assert.Equal(ThumbStick.Right, PlayerInputConfiguration.Players[1].MovementThumbStick);
				Assert.Equal(ThumbStick.Left, PlayerInputConfiguration.Players[1].RotationThumbStick);
				Assert.Equal(ThumbStick.Left, PlayerInputConfiguration.Players[0].MovementThumbStick);
			}
		}

		[Fact]
		public void AltEnterTogglesFullScreen()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				Assert.False(h.Game.Graphics.IsFullScreen);
				h.Press(Keys.LeftAlt, Keys.Enter);
				Assert.True(h.Game.Graphics.IsFullScreen);
				h.Step(2);
				h.Press(Keys.LeftAlt, Keys.Enter);
				Assert.False(h.Game.Graphics.IsFullScreen);
			}
		}
	}
}
