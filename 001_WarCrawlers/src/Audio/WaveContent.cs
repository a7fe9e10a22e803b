/*
 * Builds the game's table of sound effects as WaveSoundAsset definitions and turns each one into a
 * loaded WaveSound through the supplied content manager. Each sound holds one or more tracks, and
 * each track holds a list of wave assets plus volume and pitch values given as RandomFloat. Load
 * first builds all thirty definitions. It then passes them to SetDirectory, which prefixes every
 * wave's asset name with the audio folder, and only then loads them. The returned array keeps the
 * same order as the definitions, so index positions follow the listing below.
 */
using System.Linq;
using Bismuth.Framework;
using Bismuth.Framework.Content;
using Bismuth.Framework.MonoGame.Assets.Audio;
using Bismuth.Framework.MonoGame.Audio;

namespace WarCrawlers.Audio
{
	/// <summary>
	/// Static holder for the sound table; it keeps no state between calls, so each Load call builds
	/// fresh asset objects and loads them again.
	/// </summary>
	public class WaveContent
	{
		/// <summary>
		/// Returns thirty WaveSound objects, one per definition, in definition order. The content
		/// manager is used only in the final step, after every asset name has been rewritten.
		/// Calling Load again creates new WaveAsset instances with unprefixed names, so the
		/// directory is never applied twice to the same object.
		/// </summary>
		public static WaveSound[] Load(BismuthContentManager contentManager)
		{
			// Every element is a WaveSoundAsset, so the implicitly typed array is a
			// WaveSoundAsset[], which is the exact type SetDirectory expects. Every definition
			// sets both Tracks and Waves to non-null arrays. SetDirectory walks both arrays with
			// foreach, so a definition missing either one would throw a NullReferenceException
			// there.
			var waveSounds = new []
			              {
				               new WaveSoundAsset
				               {
					               // Name is the only identifier carried by each sound; all thirty
					               // names in this table are distinct. Every sound sets Volume to
					               // 1, so any per-sound loudness differences come from the
					               // track-level Volume values.
					               Name = "Laser",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Eleven laser variants, each with Weight 1, so no
							               // variant in this track is weighted above another.
							               // Pitch uses the two-argument form with -0.8 and 0.2.
							               // That pair is the widest and least symmetric pitch
							               // span in the table; Hit and FusionBlast use -0.2 and
							               // 0.2 by comparison.
							               Volume = new RandomFloat(0.3f),
							               Pitch = new RandomFloat(-0.8f, 0.2f),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Laser_Shoot157", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot158", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot162", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot164", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot167", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot170", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot174", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot182", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot183", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot188", Weight = 1},
								                       new WaveAsset {AssetName = "Laser_Shoot191", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Shot",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Three regular shot variants with a symmetric pitch
							               // pair of -0.1 and 0.1. BigShot below uses the same
							               // pitch pair with a different set of files.
							               Volume = new RandomFloat(0.6f),
							               Pitch = new RandomFloat(-0.1f, 0.1f),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Shot1", Weight = 1},
								                       new WaveAsset {AssetName = "Shot2", Weight = 1},
								                       new WaveAsset {AssetName = "Shot3", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "BigShot",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Uses the same pitch pair as Shot but the "BIG" wave
							               // files and a lower volume argument, 0.5 against Shot's
							               // 0.6.
							               Volume = new RandomFloat(0.5f),
							               Pitch = new RandomFloat(-0.1f, 0.1f),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Shot4BIG", Weight = 1},
								                       new WaveAsset {AssetName = "Shot5BIG", Weight = 1},
								                       new WaveAsset {AssetName = "Shot6BIG", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Crawlers",
					               Volume = 1f,
					               IsLooping = true,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // This is one of the three sounds that set IsLooping to
							               // true, along with BattleDrop and Minigun. The others
							               // leave it unset. It has a single wave, and its pitch
							               // argument is 0.
							               Volume = new RandomFloat(0.65f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Crawlers", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Hit",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Six hit variants at volume argument 1 with a
							               // symmetric pitch pair of -0.2 and 0.2. The numeric
							               // suffixes are part of the file names and are not
							               // consecutive.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(-0.2f, 0.2f),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Hit_Hurt69", Weight = 1},
								                       new WaveAsset {AssetName = "Hit_Hurt75", Weight = 1},
								                       new WaveAsset {AssetName = "Hit_Hurt114", Weight = 1},
								                       new WaveAsset {AssetName = "Hit_Hurt118", Weight = 1},
								                       new WaveAsset {AssetName = "Hit_Hurt132", Weight = 1},
								                       new WaveAsset {AssetName = "Hit_Hurt152", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "BattleDrop",
					               Volume = 1f,
					               IsLooping = true,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Looping sound with a single wave, a volume argument
							               // of 0.5 and a pitch argument of 0.
							               Volume = new RandomFloat(0.5f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "BattleDrop", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Explosion",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Four explosion files. Explosion2 and Explosion4 are
							               // also listed in the second track of ACannonShoot. Each
							               // listing is its own WaveAsset instance, so each one
							               // gets the directory prefix exactly once.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Explosion1", Weight = 1},
								                       new WaveAsset {AssetName = "Explosion2", Weight = 1},
								                       new WaveAsset {AssetName = "Explosion3", Weight = 1},
								                       new WaveAsset {AssetName = "Explosion4", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "MetalHit",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Largest variant pool in the table, with fourteen
							               // files, listed in the order shown rather than sorted
							               // by suffix. MetalHit11 is reused by the Button sound
							               // and MetalHit04 by the Drill sound, each through a
							               // separate WaveAsset object.
							               Volume = new RandomFloat(0.3f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "MetalHit11", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit01", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit02", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit03", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit04", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit05", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit06", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit07", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit08", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit09", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit10", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit16", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit17", Weight = 1},
								                       new WaveAsset {AssetName = "MetalHit15", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Drill",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // First of three tracks in this sound. This track picks
							               // among three drill files, the second reuses MetalHit04
							               // at volume argument 0.6, and the third reuses the
							               // Button wave. Each track carries its own volume and
							               // pitch values.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Drill01", Weight = 1},
									               new WaveAsset { AssetName = "Drill02", Weight = 1},
									               new WaveAsset { AssetName = "Drill03", Weight = 1}
							                       }
						               },
						               new WaveTrackAsset
						               {
							               Volume = new RandomFloat(0.6f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "MetalHit04", Weight = 1}
							                       }
						               },
						               new WaveTrackAsset
						               {
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Button", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Button",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Two tracks, each with one wave: MetalHit11 and then
							               // the Button file. Unlock and Drill also include a
							               // track holding only the Button file.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "MetalHit11", Weight = 1}
							                       }
						               },
						               new WaveTrackAsset
						               {
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Button", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "FusionBlast",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file with the same symmetric pitch pair,
							               // -0.2 and 0.2, that Hit uses, at volume argument 1.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(-0.2f, 0.2f),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "FusionBlast", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "DoorOpen",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single-file, single-track sound with a volume
							               // argument of 1 and a pitch argument of 0. DoorClose
							               // further down follows the same shape but uses 0.9 for
							               // volume.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "DoorOpen", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Unlock",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Two tracks: the Unlock wave and then the shared
							               // Button wave, both with a volume argument of 1 and a
							               // pitch argument of 0.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Unlock", Weight = 1}
							                       }
						               },
						               new WaveTrackAsset
						               {
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Button", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Steam",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single-file, single-track sound with a volume
							               // argument of 1 and a pitch argument of 0.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Steam", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Lift",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single-file, single-track sound with a volume
							               // argument of 1 and a pitch argument of 0.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Lift", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "RocketShoot",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Four launch files at volume argument 0.98.
							               // ACannonShoot reuses the same four names in its first
							               // track, but through its own WaveAsset instances, so
							               // changing a name here does not change it there.
							               Volume = new RandomFloat(0.98f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Launch01", Weight = 1},
									               new WaveAsset { AssetName = "Launch02", Weight = 1},
									               new WaveAsset { AssetName = "Launch03", Weight = 1},
									               new WaveAsset { AssetName = "Launch04", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "RocketOn",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file at volume argument 0.9, kept as a sound
							               // separate from RocketShoot.
							               Volume = new RandomFloat(0.9f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "RocketOn", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Minigun",
					               Volume = 1f,
					               IsLooping = true,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Looping sound with the lowest volume argument in the
							               // table, 0.2, and a pitch argument of 0.
							               Volume = new RandomFloat(0.2f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset {AssetName = "Minigun", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "CrawlerExplosion",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Has one track with one file. The sound is named
							               // CrawlerExplosion while its only file is
							               // CrawlerExplosion1.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "CrawlerExplosion1", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Debris",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Seven debris files at volume argument 0.3. Debris02
							               // and Debris03 also appear in DebrisEnd, so the two
							               // sounds share those two files.
							               Volume = new RandomFloat(0.3f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Debris02", Weight = 1},
									               new WaveAsset { AssetName = "Debris03", Weight = 1},
									               new WaveAsset { AssetName = "Debris05", Weight = 1},
									               new WaveAsset { AssetName = "Debris06", Weight = 1},
									               new WaveAsset { AssetName = "Debris07", Weight = 1},
									               new WaveAsset { AssetName = "Debris08", Weight = 1},
									               new WaveAsset { AssetName = "Debris09", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "DebrisEnd",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Four debris files at volume argument 0.3, overlapping
							               // Debris on Debris02 and Debris03. The set also
							               // includes Debris01 and Debris04, which Debris does not
							               // list.
							               Volume = new RandomFloat(0.3f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Debris01", Weight = 1},
									               new WaveAsset { AssetName = "Debris02", Weight = 1},
									               new WaveAsset { AssetName = "Debris03", Weight = 1},
									               new WaveAsset { AssetName = "Debris04", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "MenuUpDown",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // This is the only sound whose single-argument pitch is
							               // non-zero, 0.2, where the other single-argument pitch
							               // values in the table are 0.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0.2f),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "MenuUpDown", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "Confetti",
					               Volume = 1.0f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Mixes two pop files and three horn files in one
							               // track. With equal weights, no file in the track is
							               // weighted above another.
							               Volume = new RandomFloat(0.3f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "ConfettiPop1", Weight = 1},
								                       new WaveAsset { AssetName = "ConfettiPop2", Weight = 1},
								                       new WaveAsset { AssetName = "ConfettiHorn1", Weight = 1},
								                       new WaveAsset { AssetName = "ConfettiHorn2", Weight = 1},
								                       new WaveAsset { AssetName = "ConfettiHorn3", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "MetalSpitter",
					               Volume = 1.0f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // The sound name MetalSpitter differs from its only
							               // file, FlakCannon. The file name is what gets prefixed
							               // and loaded.
							               Volume = new RandomFloat(0.8f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "FlakCannon", Weight = 1},
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "DoorClose",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file at volume argument 0.9, a pitch
							               // argument of 0 and one track.
							               Volume = new RandomFloat(0.9f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "DoorClose", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "MenuSelect",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file with a volume argument of 1 and a pitch
							               // argument of 0. Menu movement uses the separate
							               // MenuUpDown sound.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "MenuSelect", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "ACannonShoot",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // First of two tracks: four launch files matching
							               // RocketShoot's list, at volume argument 1 rather than
							               // 0.98. The second track chooses between Explosion2 and
							               // Explosion4.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Launch01", Weight = 1},
									               new WaveAsset { AssetName = "Launch02", Weight = 1},
									               new WaveAsset { AssetName = "Launch03", Weight = 1},
									               new WaveAsset { AssetName = "Launch04", Weight = 1}
							                       }
						               },
						               new WaveTrackAsset
						               {
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
									               new WaveAsset { AssetName = "Explosion2", Weight = 1},
									                new WaveAsset { AssetName = "Explosion4", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "SlotsOpen",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file with a volume argument of 1 and a pitch
							               // argument of 0. SlotsClose below has the same shape.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "SlotsOpen", Weight = 1}
							                       }
						               }
					               }
				               },
				               new WaveSoundAsset
				               {
					               Name = "SlotsClose",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // A single file with a volume argument of 1 and a pitch
							               // argument of 0, matching SlotsOpen.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "SlotsClose", Weight = 1}
							                       }
						               }
					               }
				               },

				               new WaveSoundAsset
				               {
					               Name = "Trash",
					               Volume = 1f,
					               Tracks = new []
					               {
						               new WaveTrackAsset
						               {
							               // Last entry, so its loaded WaveSound is at index 29 of
							               // the returned array. It has a single file with a
							               // volume argument of 1 and a pitch argument of 0.
							               Volume = new RandomFloat(1f),
							               Pitch = new RandomFloat(0),
							               Waves = new[]
							                       {
								                       new WaveAsset { AssetName = "Trash", Weight = 1}
							                       }
						               }
					               }
				               }
			               };

			// Must run before loading, because it rewrites the AssetName fields in place. Without
			// this step, Load would pass bare file names such as "Shot1" instead of names under
			// the audio folder.
			SetDirectory(waveSounds);

			// Select keeps the input order, so the output array lines up index for index with the
			// definitions above. The explicit cast throws InvalidCastException if Load returns an
			// object that is not a WaveSound.
			return waveSounds.Select(w => (WaveSound)w.Load(contentManager)).ToArray();
		} 

		/// <summary>
		/// Set the directory of the wave files to the content manager
		/// </summary>
		/// <param name="sounds">The sounds to set the directory for</param>
		private static void SetDirectory(WaveSoundAsset[] sounds)
		{
			// Get the relative of for the wave files from the game content
			const string directory = "Audio/Waves/";

			// Set the asname of all wave asset to include the directory where the sounds are stored
			foreach (var soundAsset in sounds)
			{
				// Set the directory for all track
				foreach (var trackAsset in soundAsset.Tracks)
				{
					// Set the directory for all sounds of the given track
					foreach (var waveAsset in trackAsset.Waves)
					{
						// Plain string concatenation, so "Laser_Shoot157" becomes
						// "Audio/Waves/Laser_Shoot157". Running this twice on the same objects
						// would prefix the folder twice. That does not happen here, because each
						// Load call builds new assets and calls this method once.
						waveAsset.AssetName = directory + waveAsset.AssetName;
					}
				}
			}
		}
	}
}
