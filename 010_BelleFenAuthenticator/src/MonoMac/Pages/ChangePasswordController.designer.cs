// WARNING
//
// This file has been generated automatically by Xamarin Studio to store outlets and
// actions made in the UI designer. If it is removed, they will be lost.
// Manual changes to this file may not be handled correctly.
//
using MonoMac.Foundation;
using System.CodeDom.Compiler;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	partial class ChangePasswordController
	{
		[Outlet]
		global::MonoMac.AppKit.NSButton cmdCancel { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdChangePassword { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSSecureTextField txtPassword_Confirm { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSSecureTextField txtPassword_Current { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSSecureTextField txtPassword_New { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSTextField txtUsername { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (txtUsername != null) {
				txtUsername.Dispose ();
				txtUsername = null;
			}

			if (txtPassword_Current != null) {
				txtPassword_Current.Dispose ();
				txtPassword_Current = null;
			}

			if (txtPassword_New != null) {
				txtPassword_New.Dispose ();
				txtPassword_New = null;
			}

			if (txtPassword_Confirm != null) {
				txtPassword_Confirm.Dispose ();
				txtPassword_Confirm = null;
			}

			if (cmdChangePassword != null) {
				cmdChangePassword.Dispose ();
				cmdChangePassword = null;
			}

			if (cmdCancel != null) {
				cmdCancel.Dispose ();
				cmdCancel = null;
			}
		}
	}
}
