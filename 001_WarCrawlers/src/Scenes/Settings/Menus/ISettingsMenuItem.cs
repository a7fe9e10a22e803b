/*
 * A settings entry that shows text and steps forward or back through its values.
 */
namespace WarCrawlers.Scenes.Settings.Menus
{
    public interface ISettingsMenuItem
    {
        string Text { get; }

        void Next();
        void Prev();
    }
}
