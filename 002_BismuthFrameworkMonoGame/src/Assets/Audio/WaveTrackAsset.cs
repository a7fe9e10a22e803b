/*
 * Loads a WaveTrack from content data by loading each WaveAsset into a Wave, in order, and passing
 * them with the Volume and Pitch ranges to WaveTrack.
 */
using Microsoft.Xna.Framework.Content;
using Bismuth.Framework.Content;
using Bismuth.Framework.MonoGame.Audio;

namespace Bismuth.Framework.MonoGame.Assets.Audio
{
	public class WaveTrackAsset : IAsset
	{
		public string Name { get; set; }
		public WaveAsset[] Waves { get; set; }
		public RandomFloat Volume { get; set; }
		public RandomFloat Pitch { get; set; }

		public object Load(IContentManager contentManager)
		{
			var waves = new Wave[Waves.Length];
			for (var i = 0; i < waves.Length; i++)
			{
				// The cast holds because WaveAsset.Load returns a Wave.
				waves[i] = (Wave)this.Waves[i].Load(contentManager);
			}

			return new WaveTrack(
				waves,
				this.Volume,
				this.Pitch);
		}
	}
}
