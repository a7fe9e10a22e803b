/*
 * Describes one sound clip in content data. Load fetches the SoundEffect named by AssetName
 * through the content manager and wraps it, with Weight, in a Wave.
 */
using Bismuth.Framework.Content;
using Bismuth.Framework.MonoGame.Audio;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace Bismuth.Framework.MonoGame.Assets.Audio
{
	public class WaveAsset : IAsset
	{
		[ContentSerializer(Optional = true)]
		public string Name { get; set; }

		public string AssetName { get; set; }
		public float Weight { get; set; }

		public object Load(IContentManager contentManager)
		{
			var soundEffect = contentManager.Load<SoundEffect>(this.AssetName);

			return new Wave(
				soundEffect,
				this.Weight);
		}
	}
}
