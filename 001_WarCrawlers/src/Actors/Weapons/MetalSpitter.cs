/*
 * A weapon that fires MetalSpit projectiles. LoadContent loads the shoot animation and a MetalSpit
 * template, binds the template's emitters to the war zone scene's particle systems, and sets it as
 * the base Projectile. Setup then copies the spitter's settings onto that template. Execute plays
 * a sound, restarts the animation and shoots.
 */
using Bismuth.Framework;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Physics.Shapes;
using Microsoft.Xna.Framework;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors.Weapons
{
    public class MetalSpitter : Weapon
    {
        public Animation ShootAnimation { get; set; }
        public MetalSpit MetalSpit { get; set; }

        public MetalSpitter()
        {
           
        }

        public override void LoadContent(IContentManager contentManager)
        {
            ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/MetalSpitter#Shoot", true);
            ShootAnimation.Bind(this);

            MetalSpit = contentManager.Load<MetalSpit>("Composites/Projectiles/MetalSpit", true);
            // Emitters inside the template are bound to the scene's particle systems here, once,
            // when content loads.
            ParticleEmitterTree.Bind(MetalSpit, Game.WarZoneScene.ParticleSystems);

            Projectile = MetalSpit;
        }

        public override void Setup(ModuleSettings settings)
        {
            base.Setup(settings);

            // The settings must be MetalSpitterWeaponSettings or this cast throws. LoadContent
            // must run first so that MetalSpit is set.
            MetalSpitterWeaponSettings mss = (MetalSpitterWeaponSettings) settings;

            MetalSpit.Duration = mss.Duration;
            MetalSpit.Damping = mss.Damping;
            MetalSpit.DamageFar = mss.DamageFar;
            MetalSpit.PunchFar = mss.PunchFar;
        }

        public override void Update(GameTime gameTime)
        {
            ShootAnimation.Update(gameTime);
            base.Update(gameTime);
        }

        public override void Execute()
        {
            MainGame.SoundManager.GetCue("MetalSpitter").Play();
            // Reset before Play restarts the animation even if the previous shot's animation is
            // still running.
            ShootAnimation.Reset();
            ShootAnimation.Play();
            Shoot();
        }
    }
}
