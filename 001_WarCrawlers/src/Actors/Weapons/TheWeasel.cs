/*
 * Weapon that fires a laser. LoadContent loads the Lazer projectile composite, binds its particle
 * emitters to the war zone scene's particle systems and makes it the Projectile that Shoot uses.
 * Execute plays the laser cue, then shoots.
 */
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using WarCrawlers.Actors.Projectiles;

namespace WarCrawlers.Actors.Weapons
{
    public class TheWeasel : Weapon
    {
        public Lazer Lazer { get; set; }


        public override void LoadContent(IContentManager contentManager)
        {
            Lazer = contentManager.Load<Lazer>("Composites/Projectiles/Lazer", true);
            ParticleEmitterTree.Bind(Lazer, Game.WarZoneScene.ParticleSystems);

            Projectile = Lazer;
        }

        public override void Execute()
        {
            MainGame.Cues.Laser.Play();
            Shoot();
        }
    }
}
