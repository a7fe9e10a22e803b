namespace Bismuth.Framework.Content
{
	public interface IContentManager
	{
		T Load<T>(string assetName);

		/// <summary>
		/// Loads an asset; with newInstance a cached asset is built anew.
		/// </summary>
		T Load<T>(string assetName, bool newInstance);
	}
}
