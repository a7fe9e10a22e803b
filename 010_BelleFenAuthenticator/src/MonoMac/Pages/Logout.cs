/*
 * NSView registered as Logout for the logout page; both native constructors call an empty
 * Initialize, and there are no outlets to release.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;
using BelleFen.MonoMac.Util;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	[Register("Logout")]
	public class Logout : NSView
	{
		public Logout(IntPtr handle) : base(handle) { Initialize(); }

		[Export("initWithCoder:")]
		public Logout(NSCoder coder) : base(coder) { Initialize(); }

		void Initialize()
		{

		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
