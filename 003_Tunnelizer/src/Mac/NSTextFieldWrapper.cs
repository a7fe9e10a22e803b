/*
 * Adapts an AppKit text field to the core TextBoxAdapter, passing text and enabled state straight
 * to the field, mapping Hide and Show onto its Hidden flag, and calling RaiseTextChanged whenever
 * the field reports a change.
 */
using Tunnelizer.Core.ControlAdapters;
using MonoMac.AppKit;

namespace Tunnelizer.Mac
{
	public class NSTextFieldWrapper : TextBoxAdapter
	{
		NSTextField nsTextField;

		public NSTextFieldWrapper (NSTextField nsTextField)
		{
			this.nsTextField = nsTextField;
			this.nsTextField.Changed += (sender, e) => base.RaiseTextChanged();
		}

		public override string Text
		{
			get { return nsTextField.StringValue; }
			set { nsTextField.StringValue = value; }
		}

		public override bool Enabled
		{
			get { return nsTextField.Enabled; }
			set { nsTextField.Enabled = value; }
		}

		public override void Hide ()
		{
			nsTextField.Hidden = true;
		}

		public override void Show ()
		{
			nsTextField.Hidden = false;
		}
	}
}
