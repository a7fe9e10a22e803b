/*
 * Adds enabled state, visibility and a change event to a label, letting the presenter react to
 * typing and lock inputs while logged in.
 */
using System;

namespace Tunnelizer.Core.ControlAdapters
{
	public abstract class TextBoxAdapter : LabelAdapter
	{
		/// <summary>
		/// Seeded with an empty handler so RaiseTextChanged works without subscribers.
		/// </summary>
		public event Action TextChanged = () => {};

		public abstract bool Enabled { get; set; }
		public abstract void Hide();
		public abstract void Show();

		protected void RaiseTextChanged()
		{
			TextChanged();
		}
	}
}
