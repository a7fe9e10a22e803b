/*
 * Module with no behavior of its own, which hides its key binding.
 */
namespace WarCrawlers.Actors.Weapons
{
    public class Armor : Module
    {
        public Armor()
        {
            this.ShowKeyBinding = false;
        }
    }
}
