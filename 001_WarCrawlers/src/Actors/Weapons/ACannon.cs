/*
 * Weapon that fires cannonballs. LoadContent loads the shoot animation and a CannonBall template,
 * connects the template to the game, content and the scene's particle systems, and makes it the
 * weapon's Projectile. Setup then copies fragment, damage and punch values from
 * ACannonWeaponSettings onto the template and its MetalSpit, so it must follow LoadContent.
 * Execute plays a sound, restarts the animation, shoots, shakes the screen and emits muzzle
 * particles.
 */
namespace WarCrawlers.Actors.Weapons
{
    using Bismuth.Framework;
    using Bismuth.Framework.Animations;
    using Bismuth.Framework.Composite;
    using Bismuth.Framework.Content;
    using Bismuth.Framework.Particles;

    using Microsoft.Xna.Framework;

    using WarCrawlers.Actors.Projectiles;
    using WarCrawlers.Audio;
    using WarCrawlers.Settings;

    public class ACannon : Weapon
    {
        // Animations
        public Animation ShootAnimation { get; set; }

        // Projectiles
        public CannonBall CannonBall { get; set; }

        // Emitters
        private IParticleEmitter _shootEmitter;

        public override void LoadContent(IContentManager contentManager)
        {
            this.ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/ACannon#Shoot", true);
            this.ShootAnimation.Bind(this);

            this.CannonBall = contentManager.Load<CannonBall>("Composites/Projectiles/CannonBall", true);
            // Game is set before CannonBall.LoadContent because that method reads
            // Game.WarZoneScene to bind the fragment and blast mark emitters.
            this.CannonBall.Game = this.Game;
            this.CannonBall.LoadContent(contentManager);
            ParticleEmitterTree.Bind(this.CannonBall, this.Game.WarZoneScene.ParticleSystems);

            this.Projectile = this.CannonBall;

            _shootEmitter = NodeTree.Find<IParticleEmitter>(this, "ShootEmitter");
        }

        public override void Setup(ModuleSettings settings)
        {
            base.Setup(settings);

            // The cast throws InvalidCastException for any other settings type. The damage and
            // punch values go to the MetalSpit fragments, not to the cannonball itself.
            ACannonWeaponSettings acannonSettings = (ACannonWeaponSettings)settings;
            
            this.CannonBall.FragmentCount = acannonSettings.FragmentCount;
            this.CannonBall.FragmentMinVelocity = acannonSettings.FragmentMinVelocity;
            this.CannonBall.FragmentMaxVelocity = acannonSettings.FragmentMaxVelocity;
            this.CannonBall.MetalSpit.Duration = acannonSettings.FragmentDuration;
            this.CannonBall.MetalSpit.Damping = acannonSettings.FragmentDamping;
            this.CannonBall.MetalSpit.Damage = acannonSettings.Damage;
            this.CannonBall.MetalSpit.DamageFar = acannonSettings.DamageFar;
            this.CannonBall.MetalSpit.Punch = acannonSettings.Punch;
            this.CannonBall.MetalSpit.PunchFar = acannonSettings.PunchFar;
        }

        public override void Update(GameTime gameTime)
        {
            this.ShootAnimation.Update(gameTime);

            base.Update(gameTime);
        }

        public override void Execute()
        {
            MainGame.SoundManager.GetCue(SfxNames.ACannonShoot).Play();

            // Reset comes before Play so each shot plays the animation from its start, even when
            // it is fired mid-animation.
            this.ShootAnimation.Reset();
            this.ShootAnimation.Play();
            this.Shoot();

            this.Game.WarZoneScene.EarthquakeManager.Push(new Earthquakes.EarthquakeX(10f));
            this.Game.WarZoneScene.EarthquakeManager.Push(new Earthquakes.EarthquakeY(8f));

            _shootEmitter.Emit();
        }
    }
}
