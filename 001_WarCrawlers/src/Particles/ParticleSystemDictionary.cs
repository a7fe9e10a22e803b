/*
 * Holds the game's named particle systems and splits them into two draw layers. InternalAdd and
 * InternalAddPost give each system the game's shared pool, file it under its name, and add it to
 * one of two lists. Update and ClearParticles act on every system, while Draw renders only the
 * first list and DrawPost only the second, so the caller places each layer by when it makes those
 * calls. LoadForWarZone and LoadForBuilder fill the dictionary for their scene.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Content;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Particles.Systems;
using Microsoft.Xna.Framework.Content;

namespace WarCrawlers.Particles
{
    public class ParticleSystemDictionary : Dictionary<string, IParticleSystem>
    {
        MainGame _game;
        List<IParticleSystem> _post = new List<IParticleSystem>();
        List<IParticleSystem> _prev = new List<IParticleSystem>();

        public MainGame Game
        {
            get { return _game; }
        }

        public ParticleSystemDictionary(MainGame game)
        {
            this._game = game;
        }

		/// <summary>
		/// Names go in through Dictionary.Add, which throws on a duplicate key. Running this twice
		/// on the same instance therefore fails.
		/// </summary>
		public void LoadForWarZone()
        {
			this.InternalAdd("RocketSmoke", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/RocketSmoke"));
			this.InternalAdd("DebrisSmoke", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/DebrisSmoke"));
			this.InternalAdd("WhiteSmoke", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/WhiteSmoke"));
			this.InternalAdd("BlackSmoke", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/BlackSmoke"));
			this.InternalAdd("Explosion", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/Explosion"));
            this.InternalAdd("PlasmaExplosion", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/PlasmaExplosion"));
            this.InternalAdd("PlasmaFlame", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/PlasmaFlame"));
			this.InternalAdd("Sparks", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/Sparks"));
			this.InternalAdd("LaserSparks", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/LaserSparks"));
			this.InternalAdd("CircuitFailure", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/CircuitFailure"));
            this.InternalAdd("Confetti", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/Confetti"));
            this.InternalAdd("ACannonShoot", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/ACannonShoot"));
            this.InternalAdd("CrawlerExplosion", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/CrawlerExplosion"));
            this.InternalAdd("BigFlash", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/BigFlash"));
			
            // These two systems go to the post list and are drawn only by DrawPost.
            this.InternalAddPost("BlastMarkSmoke", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/BlastMarkSmoke"));
            this.InternalAddPost("MovingFastDust", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/MovingFastDust"));
        }

		public void LoadForBuilder()
        {
			this.InternalAdd("GateDust", this._game.ContentManager.Load<IParticleSystem>("ParticleSystems/GateDust"));
        }

        /// <summary>
        /// The pool is set before registering, so the system holds the game's pool before it is
        /// ever updated.
        /// </summary>
        void InternalAdd(string name, IParticleSystem particleSystem)
        {
			particleSystem.Pool = this._game.Pool;
			this.Add(name, particleSystem);
			this._prev.Add(particleSystem);
        }
        
        /// <summary>
        /// Every registered system is updated, whichever draw list it belongs to.
        /// </summary>
        public void Update(GameTime gameTime)
        {
			foreach (IParticleSystem current in this.Values)
			{
				current.Update(gameTime);
			}
        }

		/// <summary>
		/// Draws only the systems added with InternalAdd, in the order they were added.
		/// </summary>
		public void Draw(Bismuth.Framework.Sprites.ISpriteBatch spriteBatch)
		{
			foreach (IParticleSystem current in this._prev)
			{
				current.Draw(spriteBatch);
			}
		}

        /// <summary>
        /// Empties every system in both lists.
        /// </summary>
        public void ClearParticles()
        {
            foreach(IParticleSystem particleSystem in Values)
            {
                particleSystem.Clear();
            }
        }

        void InternalAddPost(string name, IParticleSystem particleSystem)
        {
			particleSystem.Pool = this._game.Pool;
			this.Add(name, particleSystem);
			this._post.Add(particleSystem);
        }

		public void DrawPost(Bismuth.Framework.Sprites.ISpriteBatch spriteBatch)
		{
			foreach (IParticleSystem current in this._post)
			{
				current.Draw(spriteBatch);
			}
		}
    }
}
