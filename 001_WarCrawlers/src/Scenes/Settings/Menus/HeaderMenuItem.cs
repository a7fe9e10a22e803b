/*
 * A settings row that only shows a section title. Next and Prev throw NotSupportedException, so
 * the value cannot be stepped.
 */
namespace WarCrawlers.Scenes.Settings.Menus
{
    public class HeaderMenuItem : ISettingsMenuItem
    {
        public HeaderMenuItem(string name)
        {
            Text = name;
        }

        public string Text { get; private set; }

        public void Next()
        {
            throw new System.NotSupportedException();
        }

        public void Prev()
        {
            throw new System.NotSupportedException();
        }
    }
}
