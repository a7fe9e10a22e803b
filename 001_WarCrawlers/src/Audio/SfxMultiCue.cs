/*
 * Lets one sound cue overlap itself by keeping several copies with the same name and cooldown.
 * Play starts the first copy that reports ready and drops the request when none does, and Update
 * passes game time to every copy.
 */
using Microsoft.Xna.Framework;

using Bismuth.Framework.Audio;

namespace WarCrawlers.Audio
{
    public class SfxMultiCue
    {
        private readonly SfxCue[] _cues;

        public SfxMultiCue(ISoundManager soundManager, string cueName, float cooldown, int simultaneousCues)
        {
            // A count of zero gives an empty array, so Play never sounds; a negative count throws
            // here.
            _cues = new SfxCue[simultaneousCues];
            for (int i = 0; i < _cues.Length; i++)
            {
                _cues[i] = new SfxCue(soundManager, cueName, cooldown);
            }
        }
        
        public void Play()
        {
            for (int i = 0; i < _cues.Length; i++)
            {
                if (_cues[i].IsReady)
                {
                    _cues[i].Play();
                    break;
                }
            }
        }

        public void Update(GameTime gameTime)
        {
            for (int i = 0; i < _cues.Length; i++)
            {
                _cues[i].Update(gameTime);
            }
        }
    }
}
