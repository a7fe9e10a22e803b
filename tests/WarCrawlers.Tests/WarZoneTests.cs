using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Actors;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Actors.Weapons;
using WarCrawlers.Settings;
using Xunit;

namespace WarCrawlers.Tests
{
	/// <summary>Test mode, the war zone's crawlers and modules, the pause menu, victory.</summary>
	public class WarZoneTests
	{
		/// <summary>Writes player N's slot 1 (the preset test mode loads): modules in a ring, action i.</summary>
		static void SavePreset(int player, params string[] types)
		{
			Directory.CreateDirectory("Saves");
			var preset = new WarCrawlerPreset { Weapons = new List<WeaponPreset>() };
			for (int i = 0; i < types.Length; i++)
			{
				float angle = MathHelper.TwoPi * i / types.Length;
				preset.Weapons.Add(new WeaponPreset { Type = types[i], ActionIndex = i, Position = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle)) * 50, Rotation = angle + MathHelper.PiOver2 });
			}
			new XmlSerializer<WarCrawlerPreset[]>().Save(Path.Combine("Saves", "Player" + player), new[] { null, preset, null, null });
		}

		/// <summary>Holds the key until the crawler shoots a new projectile of the type (or gives up).</summary>
		static bool Fires(Harness h, WarCrawler crawler, Keys key, System.Type type)
		{
			var before = new HashSet<Actor>(h.Game.WarZoneScene.World.Actors);
			h.Hold(key);
			bool fired = false;
			for (int i = 0; i < 300 && !fired; i++)
			{
				h.Step();
				fired = h.Game.WarZoneScene.World.Actors.Any(a => a.GetType() == type && !before.Contains(a) && (((Projectile)a).Owner == crawler || a is FusionRay));  // the ray is drawn, not owned
			}
			h.Release();
			h.Step();
			return fired;
		}

		[Fact]
		public void TestModeLoadsPresetsAndCrawlersMoveAndEveryModuleKindWorksOnItsKey()
		{
			Harness.ResetSettings();
			SavePreset(3, "PixiGun", "TheWeasel", "ThunderJack", "MetalSpitter", "Armor");
			SavePreset(4, "Minigun", "HomeWrecker", "FusionCannon", "ACannon", "Booster");
			using (var h = new Harness(test: true))
			{
				Assert.Same(h.Game.WarZoneScene, h.Scene);
				List<WarCrawler> crawlers = h.Game.WarZoneScene.Crawlers;
				Assert.Equal(new[] { Team.A, Team.B, Team.C, Team.D }, crawlers.Select(c => c.Team));
				Assert.Empty(crawlers[0].Modules);
				Assert.Equal(new[] { typeof(PixiGun), typeof(TheWeasel), typeof(ThunderJack), typeof(MetalSpitter), typeof(Armor) }, crawlers[2].Modules.Select(m => m.GetType()));
				WarCrawler p3 = crawlers[2], p4 = crawlers[3];
				Vector2 start = p4.Body.Position;
				h.Hold(Keys.Up);                 // player 4 thrusts
				h.Step(10);
				h.Release();
				Assert.True(Vector2.Distance(start, p4.Body.Position) > 5);
				float rotation = h.Game.WarZoneScene.Controllers[3].Rotation;
				h.Hold(Keys.Left);               // and turns
				h.Step(5);
				h.Release();
				Assert.NotEqual(rotation, h.Game.WarZoneScene.Controllers[3].Rotation);

				Assert.True(Fires(h, p3, Keys.Q, typeof(Bullet)), "PixiGun");
				Assert.True(Fires(h, p3, Keys.Tab, typeof(Lazer)), "TheWeasel");
				Assert.True(Fires(h, p3, Keys.D1, typeof(Bullet)), "ThunderJack");
				AmmoCounter ammo = NodeTree.Find<AmmoCounter>(p3.Modules.OfType<ThunderJack>().Single());
				Assert.True(ammo.Count < ammo.Max);   // rounds used
				Assert.True(Fires(h, p3, Keys.D2, typeof(MetalSpit)), "MetalSpitter");
				Armor armor = p3.Modules.OfType<Armor>().Single();
				Assert.Equal(h.Game.Weapons.Armor.HealthPoints, armor.HealthPoints);
				Assert.True(Fires(h, p4, Keys.M, typeof(Bullet)), "Minigun");   // after spinning up
				ammo = NodeTree.Find<AmmoCounter>(p4.Modules.OfType<Minigun>().Single());
				Assert.True(ammo.Count < ammo.Max);
				Assert.True(Fires(h, p4, Keys.N, typeof(Rocket)), "HomeWrecker");
				Assert.True(Fires(h, p4, Keys.H, typeof(FusionRay)), "FusionCannon");
				Assert.True(Fires(h, p4, Keys.J, typeof(CannonBall)), "ACannon");
				for (int i = 0; i < 300 && p4.Body.Velocity.Length() > 1; i++)
					h.Step();                    // the recoil dies down first
				Vector2 velocity = p4.Body.Velocity;
				h.Press(Keys.K);                 // the booster pushes the crawler
				Assert.True(p4.Body.Velocity.Length() > velocity.Length() + 1);
			}
		}

		[Fact]
		public void PauseMenuResumesAndGoesBackToAFreshTitle()
		{
			Harness.ResetSettings();
			using (var h = new Harness(test: true))
			{
				var warZone = h.Game.WarZoneScene;
				h.Press(Keys.Escape);
				Assert.True(warZone.PauseMenu.IsOpen);
				Vector2 position = warZone.Crawlers[2].Body.Position;
				h.Hold(Keys.R);                  // player 3's thrust
				h.Step(5);
				h.Release();
				Assert.Equal(position, warZone.Crawlers[2].Body.Position);   // nothing moves while paused
				h.Press(Keys.Enter);             // Resume
				Assert.False(warZone.PauseMenu.IsOpen);

				h.Press(Keys.Escape);
				h.Press(Keys.Down);              // Main Menu
				h.Press(Keys.Enter);
				h.Fade();
				Assert.Same(h.Game.TitleScene, h.Scene);
				Assert.NotSame(warZone, h.Game.WarZoneScene);   // the zones were made anew

				h.Press(Keys.Enter);             // Start: a fresh build zone with nobody joined
				h.Fade();
				Assert.Same(h.Game.BuildZoneScene, h.Scene);
				Assert.DoesNotContain(h.Game.BuildZoneScene.BuildZones, z => z.HasJoined);
				h.Press(Keys.Escape);
				h.Press(Keys.Up);                // Exit
				h.Press(Keys.Enter);
				Assert.True(h.IsExiting);
			}
		}

		/// <summary>At a letterboxed 1024 x 768 the paused scene and its menu sit as at 1280 x 720, and the zone is whole after Resume.</summary>
		[Fact]
		public void PauseMenuAndZoneFillTheLetterboxedViewport()
		{
			Harness.ResetSettings();
			Configuration configuration = Configuration.CreateDefault();
			configuration.Video.Width = 1024;
			configuration.Video.Height = 768;
			Configuration.Save(configuration);
			using (var h = new Harness(test: true))
			{
				var screen = new Color[1024 * 768];
				h.Press(Keys.Escape);
				h.Game.GraphicsDevice.GetBackBufferData(screen);
				Assert.Equal(Color.White, screen[330 * 1024 + 512]);      // Resume: y 270-318 at 1280 x 720, 96 + 0.8 y here
				h.Press(Keys.Enter);
				h.Game.GraphicsDevice.GetBackBufferData(screen);
				Assert.NotEqual(Color.Black, screen[100 * 1024 + 512]);   // the zone's top, below the 96 px bar
			}
		}

		/// <summary>A MetalSpitter shot's fragments are drawn where their bodies fly.</summary>
		[Fact]
		public void MetalSpitFragmentsAreDrawnWhereTheyFly()
		{
			Harness.ResetSettings();
			SavePreset(4, "MetalSpitter");
			using (var h = new Harness(test: true))
			{
				Assert.True(Fires(h, h.Game.WarZoneScene.Crawlers[3], Keys.M, typeof(MetalSpit)));
				h.Step(20);
				List<MetalSpit> spits = h.Game.WarZoneScene.World.Actors.OfType<MetalSpit>().ToList();
				Assert.NotEmpty(spits);
				Assert.All(spits, s => Assert.True(Vector2.Distance(s.WorldPosition, s.Body.Position) < 40, s.WorldPosition + " for " + s.Body.Position));
			}
		}

		[Fact]
		public void ATeamWithoutWeaponsDiesAndTheLastTeamWins()
		{
			Harness.ResetSettings();
			SavePreset(4, "PixiGun");
			using (var h = new Harness(test: true))
			{
				var warZone = h.Game.WarZoneScene;
				for (int i = 0; i < 900 && warZone.WinnerTeam == Team.None; i++)
					h.Step();
				Assert.Equal(Team.D, warZone.WinnerTeam);
				Assert.True(warZone.Crawlers.Take(3).All(c => c.IsDestroyed));
				Assert.False(warZone.Crawlers[3].IsDestroyed);
				h.Step();
				Assert.NotEqual(AnimationState.Stopped, warZone.VictoryAnimation.State);
			}
		}
	}
}
