/*
 * Window class registered with Objective-C as "Options". Both native constructors, from a handle
 * or from a nib decoder, run the empty Initialize.
 */
using System;

using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace BelleFen.Authenticator.MonoMac.Windows
{
	[Register ("Options")]
	public partial class Options
		: global::MonoMac.AppKit.NSWindow
	{
		#region Constructors

		public Options (IntPtr handle)
			: base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public Options (NSCoder coder)
			: base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Shared setup point for both constructors; it does nothing.
		/// </summary>
		private void Initialize ()
		{
		}

		#endregion Constructors
	}
}
