/*
 * Menu item actors for the builder screen. The base item finds its "Sprite" child and loads a
 * click animation bound to itself. It advances that animation on every update and restarts it on
 * each Click. The load/save item overrides Initialize and Update without calling the base, shows
 * its "Up" or "Down" child by selection state, and hit-tests against a fixed box.
 */
using Microsoft.Xna.Framework;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Sprites;
using Bismuth.Framework;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors.Builder {
	public class BuilderMenuItem :Actor,IGameReference {
		public MainGame Game { get; set; }
		
		public Sprite SpriteNode { get; set; }
		public Animation ClickAnimation { get; set; }
		
		public override void Initialize() {
			SpriteNode = NodeTree.Find<Sprite>(this, "Sprite");
			
			// Game must be assigned before Initialize, because the animation is loaded through its
			// content manager.
			ClickAnimation = Game.ContentManager.Load<Animation>("Animations/ButtonClick#Click");
			ClickAnimation.Bind(this);
		}

		public override void Update(GameTime gameTime) {
			base.Update(gameTime);
			ClickAnimation.Update(gameTime);	
		}
		public virtual void Click()
		{
			ClickAnimation.Reset();
			ClickAnimation.Play();
		}
	}
	public class LoadSaveMenuItem : BuilderMenuItem {
		private INode _up, _down;
		private bool _isSelected;
		public override void Initialize() {
			_up = NodeTree.Find(this, "Up");
			_down = NodeTree.Find(this, "Down");
		}

		public bool IsSelected {
			get { return _isSelected; }
			set {
				_isSelected = value;
				// Exactly one of the two children is visible at a time: "Down" when selected, "Up"
				// otherwise.
				_up.IsVisible = !value;
				_down.IsVisible = value;
			}
		}

		public override void Update(GameTime gameTime) {
		}

		public override BoundingBox2 GetBounds() {
			// The local box is 92 wide and 32 high, centred on the origin; HitTest uses the world
			// bounds, so the item's own transform applies.
			return new BoundingBox2(-46,-16,46,16);
		}

		public override bool HitTest(Vector2 position) {
			return GetWorldBounds().Contains(position);
		}
	}
}
