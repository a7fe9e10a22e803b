/*
 * Native window registered with the Objective-C runtime as ExceptionWindow for its nib; both the
 * handle and nib-decoding constructors call an empty Initialize.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace BelleFen.Application.MonoMac.Windows
{
	[Register ("ExceptionWindow")]
	public class ExceptionWindow : NSWindow
	{
		public ExceptionWindow (IntPtr handle) : base (handle)
		{
			this.Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public ExceptionWindow (NSCoder coder) : base (coder)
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
