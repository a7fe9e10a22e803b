/*
 * Native-backed main window; the handle constructor (wrapping an existing native object) and the
 * initWithCoder: constructor (nib loading) both run the empty Initialize hook.
 */
using System;
using MonoMac.CoreAnimation;
using MonoMac.CoreGraphics;
using MonoMac.CoreImage;
using MonoMac.CoreVideo;
using MonoMac.Foundation;
using MonoMac.AppKit;
using BelleFen.Application;
using BelleFen.Application.MonoMac;

namespace BelleFen.Application.MonoMac.Windows
{
	[Register("MainWindow")]
	public class MainWindow : NSWindow
	{
		public MainWindow(IntPtr handle) : base (handle)
		{
			Initialize();
		}
		
		[Export("initWithCoder:")]
		public MainWindow(NSCoder coder) : base (coder)
		{
			Initialize();
		}

		void Initialize()
		{
		}
	}
}
