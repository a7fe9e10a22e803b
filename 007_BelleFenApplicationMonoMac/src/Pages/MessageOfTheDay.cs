/*
 * Native view for the message-of-the-day page, registered with the Objective-C runtime so the nib
 * can create it; both the handle and nib-decoding constructors call an empty Initialize.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace BelleFen.Application.MonoMac.Pages
{
	[Register ("MessageOfTheDay")]
	public class MessageOfTheDay : NSView
	{
		public MessageOfTheDay (IntPtr handle) : base (handle)
		{
			this.Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MessageOfTheDay (NSCoder coder) : base (coder)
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
