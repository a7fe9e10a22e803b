/*
 * Native view for the progress page, registered with the Objective-C runtime so the nib can create
 * it; both the handle and nib-decoding constructors call an empty Initialize.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace BelleFen.Application.MonoMac.Pages
{
	[Register ("Progress")]
	public class Progress : NSView
	{
		public Progress (IntPtr handle) : base (handle)
		{
			this.Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public Progress (NSCoder coder) : base (coder)
		{
			this.Initialize ();
		}
		
		private void Initialize ()
		{
		}
		
		private void ReleaseDesignerOutlets ()
		{
		}
	}
}
