/*
 * A module that, when executed, plays the "RocketOn" cue, restarts its shoot animation and applies
 * a force of Boost. LoadContent must run before Update or Execute, because both use the animation.
 * Boost is taken from the settings passed to Setup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WarCrawlers.Settings;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Audio;
using Bismuth.Framework.Composite;
using Bismuth.Framework.Content;
using Bismuth.Framework.Events;

namespace WarCrawlers.Actors.Weapons {
	public class Booster : Module {
		public Animation ShootAnimation { get; set; }
		public float Boost { get; set; }
		public Booster() {
		}
		public override void LoadContent(IContentManager contentManager) {
			ShootAnimation = contentManager.Load<Animation>("Animations/Weapons/Booster#Shoot");
			ShootAnimation.Bind(this);
		}

		public override void Setup(ModuleSettings settings) {
			base.Setup(settings);
			// The settings object must be a BoosterSettings, otherwise this cast throws
			// InvalidCastException.
			var boosterSettings = (BoosterSettings)settings;
			Boost = boosterSettings.Boost;
		}

		public override void Update(GameTime gameTime) {
			ShootAnimation.Update(gameTime);
			base.Update(gameTime);
		}

		public override void Execute() {
			MainGame.SoundManager.GetCue("RocketOn").Play();
			ShootAnimation.Reset();
			ShootAnimation.Play();
			ApplyForce(Boost);
		}
	}
}
