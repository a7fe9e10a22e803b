/*
 * Adds nothing to SpriteParticleSystem. All behavior is inherited, and it differs only as a
 * separate type.
 */
using Bismuth.Framework.Sprites;
using Microsoft.Xna.Framework.Graphics;
using Bismuth.Framework.Particles.Systems;
using Bismuth.Framework.Particles;
using Microsoft.Xna.Framework;
using Bismuth.Framework.Science;

namespace WarCrawlers.Particles.Systems
{
    public class ShellParticleSystem : SpriteParticleSystem
    {}
}
