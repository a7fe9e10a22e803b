using System;
using System.Linq;

using MonoMac.ObjCRuntime;
using MonoMac.Foundation;
using MonoMac.AppKit;

using BelleFen.Application.MonoMac;
using BelleFen.Application.UI;
using BelleFen.MonoMac.Util;

namespace BelleFen.Authenticator.MonoMac.Pages
{
	[Register ("GoToServer")]
    public partial class GoToServer
		: NSView
    {
		#region Constructors

		// Called when created from unmanaged code
		public GoToServer (IntPtr handle) : base (handle)
		{
			// Both native and XIB construction paths run the same Initialize.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public GoToServer (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion                                                                      Constructors
	}
}
