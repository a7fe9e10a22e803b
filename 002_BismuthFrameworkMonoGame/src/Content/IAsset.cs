namespace Bismuth.Framework.Content
{
	/// <summary>
	/// A description that builds its object through a content manager.
	/// </summary>
	public interface IAsset
	{
		object Load(IContentManager contentManager);
	}
}
