using System.Linq;
using Microsoft.Xna.Framework.Audio;
using Bismuth.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	/// <summary>
	/// Contain <see cref="WaveTrack"/>`s and other sound properties to trigger the sounds as cues.
	/// </summary>
	public class WaveSound
	{
		private readonly WaveTrack[] _tracks;

		public WaveSound(string name, WaveTrack[] tracks, float volume, bool isLooping)
		{
			this.Name = name;
			this._tracks = tracks;
			this.Volume = volume;
			this.IsLooping = isLooping;
		}

		/// <summary>
		/// The name of the sound.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// How loud the sound is in relation to itself.
		/// </summary>
		/// <remarks>Potentially unused.</remarks>
		public float Volume { get; set; }
		public bool IsLooping { get; set; }

		public ICue CreateCue()
		{
			if (this._tracks.Length > 1)
			{
				return new WaveMultiCue(this._tracks.Select(t =>
				{
					var instance = t.CreateSoundEffect();
					instance.IsLooped = this.IsLooping;
					return instance;
				}).ToArray());
			}
			else
			{
				var cue = this._tracks[0].CreateSoundEffect();
				cue.IsLooped = this.IsLooping;

				return new WaveCue(cue);
			}
		}
	}
}
