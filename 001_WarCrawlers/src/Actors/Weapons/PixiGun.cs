/*
 * Weapon that fires bullets and ejects a spent shell on each shot. LoadContent must run first,
 * because it loads the shoot animation, the bullet and shell templates and the emitter node that
 * Update and Execute use. Execute plays the shot sound, restarts the animation, fires through the
 * base weapon's Shoot, and then launches a copy of the shell template from the "ShellEmitter"
 * node.
 */
using Bismuth.Framework.Composite;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework;
using WarCrawlers.Actors.Projectiles;
using System;
using Microsoft.Xna.Framework;

namespace WarCrawlers.Actors.Weapons
{
    public class PixiGun : Weapon
    {
        private static Random _rnd = new Random();

        private INode _shellEmitter;

        public Animation ShootAnimation { get; set; }
        public Bullet Bullet { get; set; }
        public BulletShell BulletShell { get; set; }

        public PixiGun()
        {
        }

        public override void LoadContent(IContentManager contentManager)
        {
            this.ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/PixiGun#Shoot");
            this.ShootAnimation.Bind(this);

            this.Bullet = contentManager.Load<Bullet>("Composites/Projectiles/Bullet");
            // Ties the bullet's particle emitters to the war zone's particle systems so its
            // effects render in that scene.
            ParticleEmitterTree.Bind(this.Bullet, this.Game.WarZoneScene.ParticleSystems);
            
            this.BulletShell = contentManager.Load<BulletShell>("Composites/Projectiles/BulletShell");

            _shellEmitter = NodeTree.Find(this, "ShellEmitter");

            // The base weapon fires whatever Projectile holds, so this makes every shot a Bullet.
            this.Projectile = this.Bullet;
        }

        public override void Update(GameTime gameTime)
        {
            this.ShootAnimation.Update(gameTime);
            base.Update(gameTime);
        }

        public override void Execute()
        {
            MainGame.SoundManager.GetCue("Shot").Play();

            // Reset before Play restarts the animation from the start even if a previous shot is
            // still animating.
            this.ShootAnimation.Reset();
            this.ShootAnimation.Play();
            this.Shoot();


            // Clones the template so each shot gets its own shell node, and the loaded template is
            // never launched itself.
            BulletShell shell = NodeTree.Clone<BulletShell>(this.BulletShell);
            shell.Shoot(this, _shellEmitter);
        }
    }
}
