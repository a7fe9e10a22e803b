/*
 * Declares an Actor subtype that adds no members of its own.
 */
namespace WarCrawlers.Actors
{
    public class PlayerStart : Actor
    {
    }
}
