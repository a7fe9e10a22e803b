/*
 * Settings menu entry for an integer, shown as "Name: Value" and stepped by Increment within Min
 * and Max.
 */
namespace WarCrawlers.Scenes.Settings.Menus
{
    public class IntMenuItem : ISettingsMenuItem
    {
        public IntMenuItem(string name, int min, int max, int increment)
        {
            this.Name = name;
            this.Min = min;
            this.Max = max;
            this.Increment = increment;
        }

        public string Name { get; set; }

        public int Min { get; set; }

        public int Max { get; set; }

        public int Increment { get; set; }

        public int Value { get; set; }

        public string Text
        {
            get { return this.Name + ": " + this.Value; }
        }

        public void Next()
        {
            // Clamps after stepping. For example, with Max 10 and Increment 3, a value of 9
            // becomes 12 and is clamped to 10; the starting Value is not clamped until the first
            // step.
            this.Value += this.Increment;
            if (this.Value > this.Max)
            {
                this.Value = this.Max;
            }
        }

        public void Prev()
        {
            this.Value -= this.Increment;
            if (this.Value < this.Min)
            {
                this.Value = this.Min;
            }
        }
    }
}
