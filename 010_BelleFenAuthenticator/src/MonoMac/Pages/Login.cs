/*
 * NSView registered as Login for the login page; both native constructors call an empty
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
	[Register("Login")]
	public class Login : NSView
	{
		public Login(IntPtr handle) : base(handle) { Initialize(); }

		[Export("initWithCoder:")]
		public Login(NSCoder coder) : base(coder) { Initialize(); }

		void Initialize()
		{

		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
