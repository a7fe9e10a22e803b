/*
 * Fires an instant beam. Execute casts a ray from the cannon and uses GetHitPoint to find the
 * circle it strikes. It then places explosion and flame particles, spawns a scaled clone of the
 * FusionRay template as the visible beam, and applies damage, recoil and screen shake. LoadContent
 * must run first, because it binds the shoot animation, loads the template that also serves as
 * Projectile, and finds both emitters by name. Update advances the shoot animation before the base
 * update.
 */
using System.Collections.Generic;
using Bismuth.Framework.Composite;
using Microsoft.Xna.Framework;
using Bismuth.Framework;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Sprites;
using Bismuth.Framework.Particles;
using Bismuth.Framework.Content;
using Bismuth.Framework.Primitives;
using Bismuth.Framework.Animations;
using WarCrawlers.Actors.Builder;
using WarCrawlers.Actors.Projectiles;

namespace WarCrawlers.Actors.Weapons
{
    public class FusionCannon : Weapon
    {
		private IParticleEmitter _plasmaExplosionEmitter;
		private IParticleEmitter _plasmaFlameEmitter;
		
		public FusionRay FusionRay
		{
			get; 
			set;
		}

		public Animation ShootAnimation
		{
			get; 
			set; 
		}

		public override void LoadContent(IContentManager contentManager)
		{
			this.ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/FusionCannon#Shoot", true);
			this.ShootAnimation.Bind(this);
			this.FusionRay = contentManager.Load<FusionRay>("Composites/Projectiles/FusionRay");
			this._plasmaExplosionEmitter = NodeTree.Find<IParticleEmitter>(this, "PlasmaExplosionEmitter");
			this._plasmaFlameEmitter = NodeTree.Find<IParticleEmitter>(this, "PlasmaFlameEmitter");
        	this.Projectile = this.FusionRay;
        }

        public override void Update(GameTime gameTime)
        {
			this.ShootAnimation.Update(gameTime);
			base.Update(gameTime);
        }

		public override void Execute()
		{
			MainGame.SoundManager.GetCue("FusionBlast").Play();
			this.ShootAnimation.Reset();
			this.ShootAnimation.Play();
			
            // Once a winner team is set, a shot with a confetti emitter only plays the confetti
            // sound and burst. No ray, damage, recoil or shake follows.
            if (this.Owner.Scene.WinnerTeam != Team.None && this.ConfettiEmitter != null)
            {
                MainGame.SoundManager.GetCue("Confetti").Play();
                this.ConfettiEmitter.Emit();
            }
			else
			{
				Vector2 worldPosition = NodeTree.GetWorldPosition(this);
				// Subtracting a quarter turn sets the ray direction relative to the node's
				// rotation. The beam clone adds it back, so the clone carries the node's own world
				// rotation.
				float worldRotation = NodeTree.GetWorldRotation(this) - MathHelper.PiOver2;
				Vector2 v = new Polar2(1f, worldRotation).ToVector2();
				Ray2 ray = new Ray2(worldPosition, v);
				Actor actor;
				Vector2 hitPoint = this.GetHitPoint(ray, out actor);
                
                // Emitter positions are local to the cannon, so the world hit point goes through
                // the inverse world transform. World values are refreshed before Emit so the burst
                // appears at the new spot.
                this._plasmaExplosionEmitter.Position = Vector2.Transform(hitPoint, Matrix.Invert(this.WorldTransform));
				NodeTree.UpdateWorldValues(this._plasmaExplosionEmitter);
				this._plasmaExplosionEmitter.Emit();
				float hitDistance = Vector2.Distance(worldPosition, hitPoint);
				float rayStart = 60f;

                // The beam clone starts 60 units out and is only made when the hit lies beyond
                // that. Each 10 units of remaining length is one unit of ScaleY; for example, a
                // hit 260 away gives (260 - 60) / 10 = 20.
                if (hitDistance > rayStart)
				{
					FusionRay fusionRay = NodeTree.Clone<FusionRay>(this.FusionRay);
					fusionRay.Position = worldPosition + ray.Direction * rayStart;
					fusionRay.Rotation = worldRotation + MathHelper.PiOver2;
					fusionRay.ScaleY = (hitDistance - rayStart) / 10f;
					// Position and previous position are set to the same point, so the cloned body
					// starts with no displacement between them.
					fusionRay.Body.Position = (fusionRay.Body.PreviousPosition = fusionRay.Position);
					fusionRay.Disappear = base.Game.ContentManager.Load<Animation>("Animations/Projectiles/FusionRay#Disappear", true);
					fusionRay.Disappear.Bind(fusionRay);
					fusionRay.Disappear.Play();
					base.World.Add(fusionRay);
					this._plasmaFlameEmitter.Position = Vector2.Transform(fusionRay.Position, Matrix.Invert(this.WorldTransform));
					NodeTree.UpdateWorldValues(this._plasmaFlameEmitter);
					this._plasmaFlameEmitter.Emit();
				}
				
                // The template itself, not the clone, is moved to the hit point and passed to
                // TakeDamage as the damage source.
                this.FusionRay.Rotation = NodeTree.GetWorldRotation(this);
				this.FusionRay.Position = hitPoint;
				this.FusionRay.UpdateWorldValues();

                // actor is null when nothing was hit or only a fixed body was hit, and neither
                // branch runs then.
                if (actor is WarCrawler)
                {
                    (actor as WarCrawler).TakeDamage(this.FusionRay);
                }

                if (actor is Module)
                {
                    (actor as Module).TakeDamage(this.FusionRay);
                }
				
                this.ApplyForce(this.ShootRecoil);
				Game.WarZoneScene.EarthquakeManager.Push(new Earthquakes.EarthquakeX(8f));
				Game.WarZoneScene.EarthquakeManager.Push(new Earthquakes.EarthquakeY(10f));
			}
		}

		/// <summary>
		/// Returns where the ray strikes the best-ranked candidate circle, and reports through
		/// hitTarget the module or crawler struck. With no hit, the point lies 3000 units along the
		/// ray and hitTarget stays null.
		/// </summary>
		private Vector2 GetHitPoint(Ray2 ray, out Actor hitTarget)
		{
			hitTarget = null;
			Vector2 hitPoint = ray.Position + ray.Direction * 3000f;
			float nearestDistance = float.MaxValue;
			List<Bismuth.Framework.Physics.PhysicsBody> fixedBodies = this.Game.WarZoneScene.CollisionManager.FixedBodies;
			
            for (int i = 0; i < fixedBodies.Count; i++)
			{
				Bismuth.Framework.Physics.PhysicsBody physicsBody = fixedBodies[i];
				// Only circle-shaped fixed bodies can block the ray. A hit on one moves the point
				// but sets no target, which clears any nearer-ranked target only if it comes
				// first.
				Bismuth.Framework.Physics.Shapes.CircleShape circleShape = physicsBody.Shape as Bismuth.Framework.Physics.Shapes.CircleShape;
			
                if (circleShape != null)
				{
					BoundingCircle boundingCircle = new BoundingCircle(physicsBody.Position, circleShape.Radius);
					// Candidates are ranked by squared centre distance minus squared radius, not
					// by distance along the ray. For example, a centre 100 away with radius 20
					// scores 10000 - 400 = 9600. A circle replaces the best so far only if it
					// scores lower and the ray meets it at a positive distance ahead of the
					// origin.
					float bodyDistance = Vector2.DistanceSquared(boundingCircle.Center, ray.Position) - boundingCircle.Radius * boundingCircle.Radius;
					
                    if (bodyDistance < nearestDistance)
					{
						float? bodyHit = ray.Intersects(boundingCircle);
						if (bodyHit.HasValue && bodyHit.Value > 0f)
						{
							hitPoint = ray.Position + ray.Direction * bodyHit.Value;
							nearestDistance = bodyDistance;
						}
					}
				}
			}
			
            for (int i = 0; i < this.Game.WarZoneScene.Crawlers.Count; i++)
			{
				WarCrawler warCrawler = this.Game.WarZoneScene.Crawlers[i];

                // Only crawlers on other teams that are not destroyed are tested. Each is tested
                // first through the circles of its live modules, then through its core circle, and
                // a core hit reports the crawler itself.
                if (this.Owner.Team != warCrawler.Team && !warCrawler.IsDestroyed)
				{
					for (int j = 0; j < warCrawler.Modules.Count; j++)
					{
						Module module = warCrawler.Modules[j];

                        if (!module.IsDestroyed)
						{
							for (int k = 0; k < module.Circles.Count; k++)
							{
								CirclePrimitive circlePrimitive = module.Circles[k];
								BoundingCircle boundingCircle2 = new BoundingCircle(circlePrimitive.WorldPosition, circlePrimitive.Radius);
								float circleDistance = Vector2.DistanceSquared(boundingCircle2.Center, ray.Position) - boundingCircle2.Radius * boundingCircle2.Radius;
								
                                if (circleDistance < nearestDistance)
								{
									float? circleHit = ray.Intersects(boundingCircle2);
									
                                    if (circleHit.HasValue && circleHit.Value > 0f)
									{
										hitPoint = ray.Position + ray.Direction * circleHit.Value;
										hitTarget = module;
										nearestDistance = circleDistance;
									}
								}
							}
						}
					}

                    BoundingCircle boundingCircle3 = new BoundingCircle(warCrawler.CoreCollision.WorldPosition, warCrawler.CoreCollision.Radius);
					float coreDistance = Vector2.DistanceSquared(boundingCircle3.Center, ray.Position) - boundingCircle3.Radius * boundingCircle3.Radius;

					if (coreDistance < nearestDistance)
					{
						float? coreHit = ray.Intersects(boundingCircle3);
						
                        if (coreHit.HasValue && coreHit.Value > 0f)
						{
							hitPoint = ray.Position + ray.Direction * coreHit.Value;
							hitTarget = warCrawler;
							nearestDistance = coreDistance;
						}
					}
				}
			}

            return hitPoint;
		}
    }
}
