using Bismuth.Framework.Composite;

namespace Bismuth.Framework.Sprites
{
	/// <summary>
	/// A plain node grouping sprites that are drawn together.
	/// </summary>
	public class SpriteDrawGroup : Node
	{
	}
}
