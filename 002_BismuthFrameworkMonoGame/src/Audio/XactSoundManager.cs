using System.Collections.Generic;
using System.Linq;
using Bismuth.Framework.MonoGame.Audio;

namespace Bismuth.Framework.Audio
{
	/// <summary>
	/// The sound manager named after the XACT project (global settings, wave bank and sound bank
	/// files). No XACT project exists here: its cues are the wave sounds of the game's wave content,
	/// set in <see cref="WaveSounds"/> before the manager is made, played through a
	/// <see cref="WaveSoundManager"/>.
	/// </summary>
	public class XactSoundManager : WaveSoundManager
	{
		public XactSoundManager(string settingsFile, string waveBankFile, string soundBankFile)
			: base((WaveSounds ?? new WaveSound[0]).ToDictionary(s => s.Name))
		{
		}

		/// <summary>
		/// The sounds the cues are made from, by sound name.
		/// </summary>
		public static IEnumerable<WaveSound> WaveSounds { get; set; }
	}
}
