/*
 * Lets an object hold a settable reference to the running game.
 */
namespace WarCrawlers
{
    public interface IGameReference
    {
        MainGame Game { get; set; }
    }
}
