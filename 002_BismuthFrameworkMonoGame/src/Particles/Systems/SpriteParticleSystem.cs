using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Sprites;

namespace Bismuth.Framework.Particles.Systems
{
	/// <summary>
	/// Particles drawn as one texture region each, moving, spinning, scaling, fading and changing
	/// colour over their life.
	/// </summary>
	public class SpriteParticleSystem : IParticleSystem
	{
		private readonly List<Particle> _particles = new List<Particle>();

		public SpriteParticleSystem()
		{
			this.Pool = new Pool<Particle>();
			this.Count = new RandomFloat(1);
			this.Life = new RandomFloat(1);
			this.Speed = new RandomFloat(0);
			this.Angle = new RandomFloat(0);
			this.Spin = new RandomFloat(0);
			this.StartScale = 1f;
			this.EndScale = 1f;
			this.StartOpacity = 1f;
			this.EndOpacity = 0f;
			this.Color = Color.White;
			this.Damping = 1f;
		}

		public Pool<Particle> Pool { get; set; }

		public Texture2D Texture { get; set; }
		public Rectangle Rectangle { get; set; }
		public Vector2 Origin { get; set; }
		public RandomFloat Count { get; set; }
		public RandomFloat Life { get; set; }
		public RandomFloat Speed { get; set; }
		public RandomFloat Angle { get; set; }
		public RandomFloat Spin { get; set; }
		public float StartScale { get; set; }
		public float EndScale { get; set; }
		public float StartOpacity { get; set; }
		public float EndOpacity { get; set; }
		public Color Color { get; set; }
		public Color? EndColor { get; set; }

		/// <summary>
		/// The part of its velocity a particle keeps after one second.
		/// </summary>
		public float Damping { get; set; }

		public int ParticleCount { get { return this._particles.Count; } }

		public virtual void Emit(Vector2 position, float rotation)
		{
			int count = (int)Math.Round(this.Count.GetValue());
			for (int i = 0; i < count; i++)
			{
				Particle particle = this.Pool.Get();
				float angle = rotation + this.Angle.GetValue();
				particle.Position = position;
				particle.Velocity = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * this.Speed.GetValue();
				particle.Rotation = angle;
				particle.AngularVelocity = this.Spin.GetValue();
				particle.Age = 0;
				particle.Life = Math.Max(this.Life.GetValue(), 0.001f);
				this._particles.Add(particle);
			}
		}

		public virtual void Update(GameTime gameTime)
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
			float damping = this.Damping == 1f ? 1f : (float)Math.Pow(this.Damping, dt);
			for (int i = this._particles.Count - 1; i >= 0; i--)
			{
				Particle particle = this._particles[i];
				particle.Age += dt;
				if (particle.Age >= particle.Life)
				{
					this._particles.RemoveAt(i);
					this.Pool.Release(particle);
					continue;
				}
				particle.Position += particle.Velocity * dt;
				particle.Velocity *= damping;
				particle.Rotation += particle.AngularVelocity * dt;
			}
		}

		public virtual void Draw(ISpriteBatch spriteBatch)
		{
			if (this.Texture == null)
			{
				return;
			}
			Rectangle? source = this.Rectangle.IsEmpty ? (Rectangle?)null : this.Rectangle;
			foreach (Particle particle in this._particles)
			{
				float t = particle.Age / particle.Life;
				Color color = this.EndColor.HasValue ? Color.Lerp(this.Color, this.EndColor.Value, t) : this.Color;
				float opacity = MathHelper.Lerp(this.StartOpacity, this.EndOpacity, t);
				float scale = MathHelper.Lerp(this.StartScale, this.EndScale, t);
				spriteBatch.Draw(this.Texture, particle.Position, source, color * opacity, particle.Rotation, this.Origin, scale, SpriteEffects.None, 0f);
			}
		}

		public virtual void Clear()
		{
			foreach (Particle particle in this._particles)
			{
				this.Pool.Release(particle);
			}
			this._particles.Clear();
		}
	}
}
