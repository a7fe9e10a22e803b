/*
 * Team choices; None comes first, followed by four lettered teams.
 */
namespace WarCrawlers.Actors
{
    public enum Team
    {
        None,
        A,
        B,
        C,
        D
    }
}
