/*
 * Two trigger modes for firing: Auto and Semi.
 */
namespace WarCrawlers.Actors
{
    public enum TriggerMode
    {
        Auto,
        Semi
    }
}
