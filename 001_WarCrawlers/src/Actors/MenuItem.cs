/*
 * A menu entry that shows its "Selected" child and hides "Unselected" while IsSelected is true,
 * and does the reverse otherwise; visibility is only applied in Update.
 */
using Bismuth.Framework;
using Bismuth.Framework.Animations;
using Bismuth.Framework.Composite;

namespace WarCrawlers.Actors {
	public class MenuItem : Actor {
		public bool IsSelected { get; set; }
		public INode UnselectedNode { get; set; }
		public INode SelectedNode { get; set; } 

		public override void Initialize() {
			UnselectedNode = NodeTree.Find(this, "Unselected");
			SelectedNode = NodeTree.Find(this, "Selected");
		}

		public override void Update(Microsoft.Xna.Framework.GameTime gameTime) {
			UnselectedNode.IsVisible = !IsSelected;
			SelectedNode.IsVisible = IsSelected;
		}
	}
}
