// WARNING
//
// This file has been generated automatically by MonoDevelop to store outlets and
// actions made in the UI designer. If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
//
using MonoMac.Foundation;

namespace BelleFen.Authenticator.MonoMac.Pages {
	[Register ("LogoutController")]
	public partial class LogoutController {
		[Outlet]
		global::MonoMac.AppKit.NSButton cmdChangePassword { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdGoToServer { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdLoginScript { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdLogOff { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdMessageOfTheDay { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSTextField lblDomain { get; set; }
		[Outlet]
		global::MonoMac.AppKit.NSTextField lblFullName { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSTextField lblLoginTime { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSTextField lblUsername { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (lblFullName != null) {
				lblFullName.Dispose ();
				lblFullName = null;
			}

			if (cmdChangePassword != null) {
				cmdChangePassword.Dispose ();
				cmdChangePassword = null;
			}

			if (cmdGoToServer != null) {
				cmdGoToServer.Dispose ();
				cmdGoToServer = null;
			}

			if (cmdLoginScript != null) {
				cmdLoginScript.Dispose ();
				cmdLoginScript = null;
			}

			if (cmdLogOff != null) {
				cmdLogOff.Dispose ();
				cmdLogOff = null;
			}

			if (cmdMessageOfTheDay != null) {
				cmdMessageOfTheDay.Dispose ();
				cmdMessageOfTheDay = null;
			}

			if (lblDomain != null) {
				lblDomain.Dispose ();
				lblDomain = null;
			}

			if (lblLoginTime != null) {
				lblLoginTime.Dispose ();
				lblLoginTime = null;
			}

			if (lblUsername != null) {
				lblUsername.Dispose ();
				lblUsername = null;
			}
		}
	}
}
