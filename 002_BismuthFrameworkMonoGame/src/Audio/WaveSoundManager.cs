/*
 * Looks up WaveSounds by name in a dictionary supplied by the caller and creates cues from them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Audio;

namespace Bismuth.Framework.MonoGame.Audio
{
	public class WaveSoundManager : ISoundManager
	{
		private readonly Dictionary<string, WaveSound> _sounds;

		public WaveSoundManager(Dictionary<string, WaveSound> sounds)
		{
			this._sounds = sounds;
		}

		public void Update(GameTime gameTime)
		{
		}

		public void PlayCue(string name)
		{
			// The cue played here is not returned, so it cannot be paused or stopped later.
			this.GetCue(name).Play();
		}

		public ICue GetCue(string name)
		{
			// Each call creates a new cue. An unknown name throws KeyNotFoundException from the
			// dictionary indexer.
			return this._sounds[name].CreateCue();
		}

		public ICue GetCue(string name, bool newInstance)
		{
			throw new NotImplementedException();
		}
	}
}
