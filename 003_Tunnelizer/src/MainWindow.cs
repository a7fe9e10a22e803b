using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Tunnelizer
{
	[Register ("MainWindow")]
	public class MainWindow : MonoMac.AppKit.NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		
		#endregion

		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
