/*
 * Drives several SoundEffectInstances, one per track, as a single ICue. Every playback call is
 * applied to each instance in turn.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using Bismuth.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	public class WaveMultiCue : ICue
	{
		private readonly SoundEffectInstance[] _soundEffects;
		public WaveMultiCue(SoundEffectInstance[] soundEffects)
		{
			this._soundEffects = soundEffects;
		}

		/// <summary>
		/// The cue counts as playing if any instance plays, but as paused or stopped only when all
		/// are. With one instance playing and one stopped, IsPlaying is true and IsStopped is
		/// false.
		/// </summary>
		public bool IsPlaying { get { return this.IsAny(SoundState.Playing); } }
		public bool IsPaused { get { return this.IsAll(SoundState.Paused); } }
		public bool IsStopped { get { return this.IsAll(SoundState.Stopped); } }

		/// <summary>
		/// With an empty array, IsAny returns false and IsAll returns true, so IsPaused and
		/// IsStopped both report true.
		/// </summary>
		private bool IsAny(SoundState state)
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				if (this._soundEffects[i].State == state)
				{
					return true;
				}
			}
			return false;
		}

		private bool IsAll(SoundState state)
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				if (this._soundEffects[i].State != state)
				{
					return false;
				}
			}
			return true;
		}

		public void Play()
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				this._soundEffects[i].Play();
			}
		}
		public void Pause()
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				this._soundEffects[i].Pause();
			}
		}
		public void Resume()
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				this._soundEffects[i].Resume();
			}
		}
		public void Stop()
		{
			for (var i = 0; i < _soundEffects.Length; i++)
			{
				this._soundEffects[i].Stop();
			}
		}
		public float GetVariable(string name)
		{
			throw new NotImplementedException();
		}
		public void SetVariable(string name, float value)
		{
			throw new NotImplementedException();
		}
	}
}
