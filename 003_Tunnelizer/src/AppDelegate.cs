/*
 * Creates the main window controller when launching finishes and shows its window; quitting closes
 * that window first, and closing the last window ends the application.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Tunnelizer
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		MainWindowController mainWindowController;

		public AppDelegate ()
		{
		}

		public override void FinishedLaunching (NSObject notification)
		{
			mainWindowController = new MainWindowController ();
			mainWindowController.Window.MakeKeyAndOrderFront (this);
		}

		public override NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			mainWindowController.Window.Close ();
			return NSApplicationTerminateReply.Now;
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			// Returning true quits the app as soon as its only window closes.
			return true;
		}
	}
}
