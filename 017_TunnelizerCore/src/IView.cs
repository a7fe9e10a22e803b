/*
 * The window the presenter drives: title, login fields, connect button, status label and a way to
 * run actions through the view.
 */
using System;
using Tunnelizer.Core.ControlAdapters;

namespace Tunnelizer.Core
{
	public interface IView
	{
		void SafeInvoke(Action action);
		string Title { get; set; }
		ButtonAdapter ConnectButton { get; }
		TextBoxAdapter PasswordTextBox { get; }
		TextBoxAdapter EmailAddressTextBox { get; }
		LabelAdapter StatusMessageLabel { get; }
	}
}
