/*
 * Wraps a single SoundEffectInstance as an ICue. The three Is properties map its state, and the
 * playback calls are passed straight to it.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using Bismuth.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	public class WaveCue : ICue
	{
		private readonly SoundEffectInstance _soundEffect;
		public WaveCue(SoundEffectInstance soundEffect)
		{
			this._soundEffect = soundEffect;
		}

		public bool IsPlaying { get { return this._soundEffect.State == SoundState.Playing; } }
		public bool IsPaused { get { return this._soundEffect.State == SoundState.Paused; } }
		public bool IsStopped { get { return this._soundEffect.State == SoundState.Stopped; } }

		public void Play()
		{
			// If Play fails, the message is written to the console rather than thrown, so the
			// caller sees no error.
			try
			{
				this._soundEffect.Play();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
		public void Pause()
		{
			this._soundEffect.Pause();
		}
		public void Resume()
		{
			this._soundEffect.Resume();
		}
		public void Stop()
		{
			this._soundEffect.Stop();
		}
		public float GetVariable(string name)
		{
			throw new NotImplementedException();
		}
		public void SetVariable(string name, float value)
		{
			// The name is not checked; any value sets pitch to value × 0.01, so 50 gives 0.5.
			this._soundEffect.Pitch = value * .01f;
		}
	}
}
