/*
 * Settings menu entry holding an on/off value, shown as "Name: On" or "Name: Off". Next and Prev
 * both toggle it, so either direction flips the value.
 */
namespace WarCrawlers.Scenes.Settings.Menus
{
    public class BoolMenuItem : ISettingsMenuItem
    {
        public BoolMenuItem(string name)
        {
            this.Name = name;
        }

        public string Name { get; set; }

        public bool Value { get; set; }

        public string Text
        {
            get { return this.Name + ": " + (this.Value ? "On" : "Off"); }
        }

        public void Next()
        {
            this.Value = !this.Value;
        }

        public void Prev()
        {
            this.Value = !this.Value;
        }
    }
}
