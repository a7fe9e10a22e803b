using System.IO;
using System.Linq;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Actors;
using WarCrawlers.Actors.Builder;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Actors.Weapons;
using WarCrawlers.Settings;
using Xunit;

namespace WarCrawlers.Tests
{
	/// <summary>Build zone, war zone, pause menu and test mode. Player 4 plays on the keyboard.</summary>
	public class ZoneTests
	{
		const Keys Action1 = Keys.M, Action2 = Keys.N;

		/// <summary>Moves player 4's grabber with the arrow keys until it is near the target.</summary>
		static void MoveTo(Harness h, BuildZone zone, Vector2 target)
		{
			for (int i = 0; i < 600; i++)
			{
				Vector2 d = target - zone.Grabber.Position;
				if (System.Math.Abs(d.X) < 6 && System.Math.Abs(d.Y) < 6)
					break;
				h.Release();
				if (d.X <= -6) h.Hold(Keys.Left);
				if (d.X >= 6) h.Hold(Keys.Right);
				if (d.Y <= -6) h.Hold(Keys.Up);
				if (d.Y >= 6) h.Hold(Keys.Down);
				h.Step();
			}
			h.Release();
			h.Step();
			Vector2 left = target - zone.Grabber.Position;
			Assert.True(left.Length() < 24, "grabber stopped at " + zone.Grabber.Position + " for " + target);
		}

		internal static BuildZone EnterBuildZone(Harness h)
		{
			h.Press(Keys.Enter);
			h.Fade();
			Assert.Same(h.Game.BuildZoneScene, h.Scene);
			BuildZone zone = h.Game.BuildZoneScene.BuildZones[3];
			h.Press(Action1);                   // join: the gate opens
			Assert.True(zone.HasJoined);
			h.Step(60);
			Assert.True(zone.Grabber.IsVisible);
			return zone;
		}

		[Fact]
		public void BuildZoneBuysPlacesBindsTrashesSavesLoadsAndStarts()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				BuildZone zone = EnterBuildZone(h);
				WarCrawler crawler = zone.Crawler;
				var pixi = NodeTree.Find<PixiGunMenuItem>(NodeTree.GetRoot(zone.Grabber));
				MoveTo(h, zone, pixi.WorldPosition);
				h.Press(Action1);               // buy
				Assert.Equal(400 - 10, zone.Credits);
				Assert.IsType<PixiGun>(zone.Grabber.Module);

				Vector2 centre = crawler.WorldPosition;
				MoveTo(h, zone, centre);
				h.Press(Action1);               // on the core: refused
				Assert.NotNull(zone.Grabber.Module);
				Assert.Empty(crawler.Modules);

				MoveTo(h, zone, centre + new Vector2(50, 0));
				h.Press(Action2);               // dropped, bound to the button pressed
				Assert.Null(zone.Grabber.Module);
				Module gun = Assert.Single(crawler.Modules);
				Assert.Equal(1, gun.ActionIndex);

				h.Press(Action1);               // picked up again
				Assert.Same(gun, zone.Grabber.Module);
				Assert.Empty(crawler.Modules);
				float rotation = gun.Rotation;
				h.Hold(Keys.OemComma);
				h.Step(10);
				h.Release();
				Assert.True(gun.Rotation < rotation);

				MoveTo(h, zone, new Vector2(800, 600));  // outside the zone: trash
				h.Press(Action1);
				Assert.Null(zone.Grabber.Module);
				Assert.Equal(400, zone.Credits);

				MoveTo(h, zone, zone.TeamMenuItem.WorldPosition);
				h.Press(Action1);
				Assert.Equal(Team.A, zone.TeamMenuItem.Team);

				MoveTo(h, zone, pixi.WorldPosition);      // buy again and place
				h.Press(Action1);
				MoveTo(h, zone, centre + new Vector2(0, 50));
				h.Press(Action1);
				Assert.Single(crawler.Modules);

				MoveTo(h, zone, zone.SaveMenuItem.WorldPosition);
				h.Press(Action1);               // the store opens for saving
				h.Step(40);
				MoveTo(h, zone, zone.Gate.WorldPosition + new Vector2(240 + 84, 12 + 84));
				h.Press(Action1);               // slot 1
				Assert.True(File.Exists(Path.Combine("Saves", "Player4")));

				crawler.Deattach(crawler.Modules[0]);
				zone.Credits += 10;
				h.Step(40);
				MoveTo(h, zone, zone.LoadMenuItem.WorldPosition);
				h.Press(Action1);
				h.Step(40);
				MoveTo(h, zone, zone.Gate.WorldPosition + new Vector2(240 + 84, 12 + 84));
				h.Press(Action1);               // slot 1 back on the crawler
				Assert.IsType<PixiGun>(Assert.Single(crawler.Modules));
				Assert.Equal(390, zone.Credits);
				h.Step(40);

				MoveTo(h, zone, zone.ReadyMenuItem.WorldPosition);
				h.Press(Action1);
				Assert.True(zone.ReadyMenuItem.IsReady);
				h.Step(120);                    // gates close, then the war zone
				h.Fade();
				Assert.Same(h.Game.WarZoneScene, h.Scene);
				Assert.Same(crawler, Assert.Single(h.Game.WarZoneScene.Crawlers));
			}
		}

		[Fact]
		public void AnUnreadableSaveFileIsNotOverwrittenWhenTheGatesClose()
		{
			Harness.ResetSettings();
			Directory.CreateDirectory("Saves");
			string save = Path.Combine("Saves", "Player4");
			File.WriteAllText(save, "not a save");
			using (var h = new Harness())
			{
				BuildZone zone = EnterBuildZone(h);
				MoveTo(h, zone, zone.ReadyMenuItem.WorldPosition);
				h.Press(Action1);
				h.Step(120);                    // the gates close: the autosave runs
				Assert.True(zone.IsClosing);
				Assert.Equal("not a save", File.ReadAllText(save));
			}
		}
	}
}
