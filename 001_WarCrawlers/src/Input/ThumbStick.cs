/*
 * Picks which of the two thumbsticks, left or right, to use.
 */
namespace WarCrawlers.Input
{
    public enum ThumbStick
    {
        Left,
        Right
    }
}
