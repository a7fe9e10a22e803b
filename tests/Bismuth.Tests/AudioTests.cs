using System;
using System.Runtime.InteropServices;
using Bismuth.Framework;
using Bismuth.Framework.Audio;
using Bismuth.Framework.MonoGame.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace Bismuth.Tests
{
	public class AudioTests
	{
		[DllImport("libc")]
		private static extern int setenv(string name, string value, int overwrite);

		[Fact]
		public void XactSoundManagerPlaysTheWaveSoundsItWasGiven()
		{
			// No sound card here: OpenAL's null driver.
			setenv("ALSOFT_DRIVERS", "null", 1);
			var wave = new Wave(new SoundEffect(new byte[44100], 22050, AudioChannels.Mono), 1f);
			XactSoundManager.WaveSounds = new[]
			{
				new WaveSound("Spin", new[] { new WaveTrack(new[] { wave }, new RandomFloat(1f), new RandomFloat(0f)) }, 1f, true)
			};
			ISoundManager manager = new XactSoundManager("Content//Audio//WarCrawlers.xgs", "Content//Audio//WarCrawlers.xwb", "Content//Audio//WarCrawlers.xsb");

			ICue cue = manager.GetCue("Spin");
			cue.Play();
			cue.SetVariable("CustomPitch", 50f);
			manager.Update(new GameTime());
			Assert.True(cue.IsPlaying);
			cue.Stop();
			Assert.True(cue.IsStopped);
			Assert.NotSame(cue, manager.GetCue("Spin"));
			Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => manager.GetCue("Missing"));
		}
	}
}
