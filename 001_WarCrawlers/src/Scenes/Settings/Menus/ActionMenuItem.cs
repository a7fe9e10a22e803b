/*
 * A settings menu entry with fixed text; Next and Prev do nothing, so it has no value to cycle.
 */
using Microsoft.Xna.Framework;

namespace WarCrawlers.Scenes.Settings.Menus {
	public class ActionMenuItem : ISettingsMenuItem {
		public ActionMenuItem(string name) {
			Text = name;
		}

		public string Text { get; private set; }

		public void Next() {
			
		}

		public void Prev() {
			
		}
	}
}
