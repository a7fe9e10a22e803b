/*
 * Makes a ready-to-play instance from one of several alternative Waves.
 */
using Microsoft.Xna.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	public class WaveTrack
	{
		private readonly Wave[] _waves;
		private readonly RandomFloat _volume;
		private readonly RandomFloat _pitch;

		public WaveTrack(Wave[] waves, RandomFloat volume, RandomFloat pitch)
		{
			this._waves = waves;
			this._volume = volume;
			this._pitch = pitch;
		}

		public SoundEffectInstance CreateSoundEffect()
		{
			// Each call picks a wave at random and sets fresh volume and pitch from the
			// RandomFloat settings, so repeated plays can vary.
			var soundEffect = this._waves[RandomHelper.Next(0, this._waves.Length)].CreateSoundEffect();

			soundEffect.Volume = _volume.GetValue();
			soundEffect.Pitch = _pitch.GetValue();

			return soundEffect;
		}
	}
}
