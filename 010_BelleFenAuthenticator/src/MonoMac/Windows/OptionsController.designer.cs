// WARNING
//
// This file has been generated automatically by Xamarin Studio from the outlets and
// actions declared in your storyboard file.
// Manual changes to this file will not be maintained.
//

using System.CodeDom.Compiler;
using System.Linq;

using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
namespace BelleFen.Authenticator.MonoMac.Windows
{
	partial class OptionsController
	{
		[Outlet]
		global::MonoMac.AppKit.NSButton chkApplication_IsStartup { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkCredentials_SaveLast_Domain { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkCredentials_SaveLast_Username { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkFQDN_AutoEnable { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkFQDN_Enabled { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkGoToServer_AlwaysExit { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkGoToServer_AlwaysPrompt { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkLoginLogoff_AlternatePrinterCredentials { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkLoginLogoff_AuthenticateAllPrinters { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkLoginLogoff_AuthenticateAllServerNames { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkLoginLogoff_ShowResourceExceptions { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkLoginLogoff_WarnOnAccountExpiration { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkNetLogon_AlwaysConvert { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkNetLogon_CleanupTemp { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkNetLogon_RaiseExceptions { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkNetLogon_SilentExecute { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton chkStartUp_NoPromptIfSaved { get; set; }

		[Outlet]
		global::MonoMac.AppKit.NSButton cmdResetDefaults { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (chkApplication_IsStartup != null) {
				chkApplication_IsStartup.Dispose ();
				chkApplication_IsStartup = null;
			}

			if (chkCredentials_SaveLast_Domain != null) {
				chkCredentials_SaveLast_Domain.Dispose ();
				chkCredentials_SaveLast_Domain = null;
			}

			if (chkCredentials_SaveLast_Username != null) {
				chkCredentials_SaveLast_Username.Dispose ();
				chkCredentials_SaveLast_Username = null;
			}

			if (chkFQDN_AutoEnable != null) {
				chkFQDN_AutoEnable.Dispose ();
				chkFQDN_AutoEnable = null;
			}

			if (chkFQDN_Enabled != null) {
				chkFQDN_Enabled.Dispose ();
				chkFQDN_Enabled = null;
			}

			if (chkGoToServer_AlwaysExit != null) {
				chkGoToServer_AlwaysExit.Dispose ();
				chkGoToServer_AlwaysExit = null;
			}

			if (chkGoToServer_AlwaysPrompt != null) {
				chkGoToServer_AlwaysPrompt.Dispose ();
				chkGoToServer_AlwaysPrompt = null;
			}

			if (chkLoginLogoff_AlternatePrinterCredentials != null) {
				chkLoginLogoff_AlternatePrinterCredentials.Dispose ();
				chkLoginLogoff_AlternatePrinterCredentials = null;
			}

			if (chkLoginLogoff_AuthenticateAllPrinters != null) {
				chkLoginLogoff_AuthenticateAllPrinters.Dispose ();
				chkLoginLogoff_AuthenticateAllPrinters = null;
			}

			if (chkLoginLogoff_AuthenticateAllServerNames != null) {
				chkLoginLogoff_AuthenticateAllServerNames.Dispose ();
				chkLoginLogoff_AuthenticateAllServerNames = null;
			}

			if (chkLoginLogoff_ShowResourceExceptions != null) {
				chkLoginLogoff_ShowResourceExceptions.Dispose ();
				chkLoginLogoff_ShowResourceExceptions = null;
			}

			if (chkLoginLogoff_WarnOnAccountExpiration != null) {
				chkLoginLogoff_WarnOnAccountExpiration.Dispose ();
				chkLoginLogoff_WarnOnAccountExpiration = null;
			}

			if (chkNetLogon_AlwaysConvert != null) {
				chkNetLogon_AlwaysConvert.Dispose ();
				chkNetLogon_AlwaysConvert = null;
			}

			if (chkNetLogon_CleanupTemp != null) {
				chkNetLogon_CleanupTemp.Dispose ();
				chkNetLogon_CleanupTemp = null;
			}

			if (chkNetLogon_RaiseExceptions != null) {
				chkNetLogon_RaiseExceptions.Dispose ();
				chkNetLogon_RaiseExceptions = null;
			}

			if (chkNetLogon_SilentExecute != null) {
				chkNetLogon_SilentExecute.Dispose ();
				chkNetLogon_SilentExecute = null;
			}

			if (chkStartUp_NoPromptIfSaved != null) {
				chkStartUp_NoPromptIfSaved.Dispose ();
				chkStartUp_NoPromptIfSaved = null;
			}

			if (cmdResetDefaults != null) {
				cmdResetDefaults.Dispose ();
				cmdResetDefaults = null;
			}
		}
	}
}
