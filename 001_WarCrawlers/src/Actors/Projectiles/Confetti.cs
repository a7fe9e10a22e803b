/*
 * Projectile type that adds nothing to the base Projectile behavior.
 */
namespace WarCrawlers.Actors.Projectiles
{
    public class Confetti : Projectile
    {
        public Confetti()
        {
        }
    }
}
