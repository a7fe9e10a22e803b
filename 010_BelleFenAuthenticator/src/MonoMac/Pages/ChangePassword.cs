using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	/// <summary>
	/// View class registered under this name so the ChangePassword nib can create it.
	/// </summary>
	[Register("ChangePassword")]
	public class ChangePassword : NSView
	{
		public ChangePassword(IntPtr handle) : base(handle) { Initialize(); }

		[Export("initWithCoder:")]
		public ChangePassword(NSCoder coder) : base(coder) { Initialize(); }

		void Initialize()
		{
		}
	}
}
