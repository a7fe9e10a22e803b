/*
 * Holds one loaded SoundEffect and its weight. Each CreateSoundEffect call makes a new instance,
 * so one Wave can back many overlapping plays.
 */
using Microsoft.Xna.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	/// <summary>
	/// The lowest common denominator of a sound.
	/// </summary>
	public class Wave
	{
		private readonly SoundEffect _soundEffect;
		private readonly float _weight;

		public Wave(SoundEffect soundEffect, float weight)
		{
			this._soundEffect = soundEffect;
			this._weight = weight;
		}

		public float Weight { get { return this._weight; } }

		public SoundEffectInstance CreateSoundEffect()
		{
			return this._soundEffect.CreateInstance();
		}
	}
}
