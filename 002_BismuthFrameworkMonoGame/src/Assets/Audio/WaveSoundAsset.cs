/*
 * Builds a playable WaveSound from content data. Load turns each WaveTrackAsset into a WaveTrack,
 * keeping their order, then passes them with Name, Volume and IsLooping to WaveSound.
 */
using Microsoft.Xna.Framework.Content;
using Bismuth.Framework.Content;
using Bismuth.Framework.MonoGame.Audio;
using Microsoft.Xna.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Assets.Audio
{
    public class WaveSoundAsset : IAsset
    {
        /// <summary>
        /// Optional lets serialized content leave the name out, in which case it stays null.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public string Name { get; set; }

        public WaveTrackAsset[] Tracks { get; set; }
        public float Volume { get; set; }
        public bool IsLooping { get; set; }

        public object Load(IContentManager contentManager)
        {
	        var Waves = new WaveTrack[this.Tracks.Length];
	        for (var i = 0; i < Waves.Length; i++)
	        {
		        // The cast holds because WaveTrackAsset.Load returns a WaveTrack.
		        Waves[i] = (WaveTrack)this.Tracks[i].Load(contentManager);
	        }

            return new WaveSound(
			this.Name,
			    Waves,
			this.Volume,
			this.IsLooping);
        }
    }
}
