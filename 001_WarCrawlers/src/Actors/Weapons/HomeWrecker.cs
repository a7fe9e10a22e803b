/*
 * Rocket-firing weapon. LoadContent loads a shoot animation bound to this weapon and a rocket
 * whose particle emitters feed the war zone scene, then makes that rocket the projectile the base
 * class fires. Setup copies rocket timings from the settings, so LoadContent must run first.
 * Execute plays the launch sound, restarts the animation and shoots.
 */
using Microsoft.Xna.Framework;

using Bismuth.Framework.Content;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Particles;

using WarCrawlers.Util;
using WarCrawlers.Actors.Projectiles;
using WarCrawlers.Settings;

namespace WarCrawlers.Actors.Weapons
{
    public class HomeWrecker : Weapon
    {
        public Animation ShootAnimation { get; set; }
        public Rocket Rocket { get; set; }

        public HomeWrecker()
        {
        }

        public override void LoadContent(IContentManager contentManager)
        {
            ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/HomeWrecker#Shoot", true);
            ShootAnimation.Bind(this);

            Rocket = contentManager.Load<Rocket>("Composites/Projectiles/Rocket");
            ParticleEmitterTree.Bind(Rocket, Game.WarZoneScene.ParticleSystems);
            Projectile = Rocket;
        }

        public override void Setup(ModuleSettings settings)
        {
            base.Setup(settings);
            // The cast throws InvalidCastException if settings of any other type are passed in.
            HomeWreckerWeaponSettings hw = (HomeWreckerWeaponSettings)settings;
            Rocket.Duration = hw.Duration;
            Rocket.ArmedTimer = hw.ArmedTimer;
            Rocket.RotationSpeed = hw.RotationSpeed;
        }

        public override void Update(GameTime gameTime)
        {
            ShootAnimation.Update(gameTime);
            base.Update(gameTime);
        }

        public override void Execute()
        {
            MainGame.SoundManager.GetCue("RocketShoot").Play();
            ShootAnimation.Reset();
            ShootAnimation.Play();
            Shoot();
        }
    }
}
