using System.Linq;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using WarCrawlers.Actors;
using WarCrawlers.Actors.Builder;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Actors.Weapons;
using Xunit;

namespace WarCrawlers.Tests
{
	/// <summary>The rules the zones rest on: where a module may go, damage and death.</summary>
	public class RulesTests
	{
		[Fact]
		public void AModuleGoesInsideTheCrawlerOffTheCoreAndOffOtherModules()
		{
			Harness.ResetSettings();
			using (var h = new Harness())
			{
				BuildZone zone = ZoneTests.EnterBuildZone(h);
				Grabber grabber = zone.Grabber;
				Vector2 centre = zone.Crawler.WorldPosition;
				System.Func<Vector2, bool> validAt = offset =>
				{
					grabber.Position = centre + offset;
					h.Step();
					return grabber.IsValidPosition;
				};
				INode root = NodeTree.GetRoot(grabber);
				grabber.Position = NodeTree.Find<ArmorMenuItem>(root).WorldPosition;
				h.Step();
				h.Press(Keys.M);                                // buy armour, put it left of the core
				Assert.True(validAt(new Vector2(-50, 0)));
				h.Press(Keys.M);
				Assert.Single(zone.Crawler.Modules);
				grabber.Position = NodeTree.Find<PixiGunMenuItem>(root).WorldPosition;
				h.Step();
				h.Press(Keys.M);                                // buy a gun
				Assert.IsType<PixiGun>(grabber.Module);
				Assert.False(validAt(Vector2.Zero));            // on the core
				Assert.True(validAt(new Vector2(50, 0)));
				Assert.True(validAt(new Vector2(0, 75)));       // the module's centre counts, inside the rim
				Assert.False(validAt(new Vector2(0, 85)));      // just past the crawler's rim (80)
				Assert.False(validAt(new Vector2(-40, 10)));    // over the armour
			}
		}

		[Fact]
		public void HitsDamageModulesAndCrawlersButNotTeammates()
		{
			Harness.ResetSettings();
			using (var h = new Harness(test: true))
			{
				var crawlers = h.Game.WarZoneScene.Crawlers;
				WarCrawler target = crawlers[0], shooter = crawlers[1];
				var armor = h.Game.ContentManager.Load<Armor>("Composites/Weapons/Armor", true);
				armor.Initialize();
				armor.Setup(h.Game.Weapons.Armor);
				target.Attach(armor, target.WorldPosition + new Vector2(0, -50));
				NodeTree.UpdateWorldValues(target);
				float hp = armor.HealthPoints;

				Bullet Shot(float damage, Vector2 at, WarCrawler owner)
				{
					var bullet = h.Game.ContentManager.Load<Bullet>("Composites/Projectiles/Bullet", true);
					bullet.Game = h.Game;
					bullet.Owner = owner;
					bullet.Damage = damage;
					bullet.Body.Position = at;
					h.Game.WarZoneScene.World.Add(bullet);
					h.Game.WarZoneScene.World.AddRemoveActors();
					return bullet;
				}

				Vector2 onArmor = armor.Circles[0].WorldPosition;
				Assert.False(target.Collide(Shot(5, onArmor, crawlers[0])));   // own team: no hit
				Assert.Equal(hp, armor.HealthPoints);
				Assert.True(target.Collide(Shot(5, onArmor, shooter)));
				Assert.Equal(hp - 5, armor.HealthPoints);
				target.Collide(Shot(hp - 5, onArmor, shooter));                // exactly 0 left: still working
				Assert.False(armor.IsDestroyed);
				target.Collide(Shot(1, onArmor, shooter));
				Assert.True(armor.IsDestroyed);

				Vector2 core = target.CoreCollision.WorldPosition;
				float crawlerHp = target.HealthPoints;
				Assert.True(target.Collide(Shot(10, core, shooter)));
				Assert.Equal(crawlerHp - 10, target.HealthPoints);
				Assert.False(target.IsDestroyed);
				target.Collide(Shot(crawlerHp, core, shooter));
				Assert.True(target.IsDestroyed);
				Assert.False(target.Collide(Shot(10, core, shooter)));          // a wreck takes no more hits
			}
		}

		[Fact]
		public void AShotGrazingTheCoreHitsAndDamageToExactlyZeroDestroysTheCrawler()
		{
			Harness.ResetSettings();
			using (var h = new Harness(test: true))
			{
				var crawlers = h.Game.WarZoneScene.Crawlers;
				WarCrawler target = crawlers[0];
				var bullet = h.Game.ContentManager.Load<Bullet>("Composites/Projectiles/Bullet", true);
				bullet.Game = h.Game;
				bullet.Owner = crawlers[1];
				bullet.Damage = target.HealthPoints;
				// 20 from the centre: inside the touching distance 18 + 3, outside sqrt(18^2 + 3^2).
				bullet.Body.Position = target.CoreCollision.WorldPosition + new Vector2(target.CoreCollision.Radius + bullet.Radius - 1, 0);
				h.Game.WarZoneScene.World.Add(bullet);
				h.Game.WarZoneScene.World.AddRemoveActors();

				Assert.True(target.Collide(bullet));
				Assert.Equal(0, target.HealthPoints);
				Assert.True(target.IsDestroyed);
			}
		}
	}
}
