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
	partial class GoToServerController
	{
		[Outlet]
		global::MonoMac.AppKit.NSButton cmdCancel { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdGoToServer { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSTableView lstServers { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (lstServers != null) {
				lstServers.Dispose ();
				lstServers = null;
			}

			if (cmdGoToServer != null) {
				cmdGoToServer.Dispose ();
				cmdGoToServer = null;
			}

			if (cmdCancel != null) {
				cmdCancel.Dispose ();
				cmdCancel = null;
			}
		}
	}
}
