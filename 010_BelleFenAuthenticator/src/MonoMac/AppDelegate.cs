/*
 * Cocoa application delegate that hands launch over to the shared ApplicationMain with this app's
 * Application type, and lets the app quit at once, including after its last window closes.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Authenticator.MonoMac.Windows;

namespace BelleFen.Authenticator.MonoMac
{
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public AppDelegate() : base() { }

		public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
		{
			return NSApplicationTerminateReply.Now;
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
		{
			return true;
		}

		public override void FinishedLaunching(NSObject notification)
		{
			// Skip(1) drops the first entry of GetCommandLineArgs, the program path, so only the
			// user's arguments are passed on.
			ApplicationMain.Main<Application>(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(System.Environment.GetCommandLineArgs(), 1)));
		}
	}
}
