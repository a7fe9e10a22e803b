/*
 * Three horizontal text alignment choices: left, center and right.
 */
namespace WarCrawlers.Actors.Builder
{
    public enum TextAdjustment
    {
        Left,
        Center,
        Right,
    }
}
