/*
 * Exposes a button to the presenter independent of UI toolkit, with subclasses raising Clicked
 * from their native click event.
 */
using System;

namespace Tunnelizer.Core.ControlAdapters
{
	public abstract class ButtonAdapter
	{
		/// <summary>
		/// Seeded with an empty handler so RaiseClicked works when nobody has subscribed.
		/// </summary>
		public event Action Clicked = () => {};

		protected void RaiseClicked()
		{
			Clicked();
		}

		public abstract bool Enabled { get; set; }
		public abstract string Text { get; set; }
	}
}
