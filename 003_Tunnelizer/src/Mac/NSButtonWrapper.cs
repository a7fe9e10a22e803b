/*
 * Adapts an AppKit button to the core ButtonAdapter: title and enabled state pass straight through
 * to the button, and each activation calls RaiseClicked on the adapter.
 */
using Tunnelizer.Core.ControlAdapters;
using MonoMac.AppKit;

namespace Tunnelizer.Mac
{
	public class NSButtonWrapper : ButtonAdapter
	{
		NSButton nsButton;

		public NSButtonWrapper (NSButton nsButton)
		{
			this.nsButton = nsButton;
			this.nsButton.Activated += (sender, e) => base.RaiseClicked();
		}

		public override string Text
		{
			get { return nsButton.Title; }
			set { nsButton.Title = value; }
		}

		public override bool Enabled
		{
			get { return nsButton.Enabled; }
			set { nsButton.Enabled = value; }
		}
	}
}
