/*
 * Native-backed view for the unique site code page; the handle constructor (wrapping an existing
 * native object) and the initWithCoder: constructor (nib loading) both run the empty Initialize
 * hook.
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

namespace BelleFen.Application.MonoMac.Pages
{
	[Register("RegistrationUniqueSiteCode")]
	public class RegistrationUniqueSiteCode : NSView
	{
		public RegistrationUniqueSiteCode(IntPtr handle) : base (handle)
		{
			Initialize();
		}
		
		[Export("initWithCoder:")]
		public RegistrationUniqueSiteCode(NSCoder coder) : base (coder)
		{
			Initialize();
		}

		void Initialize()
		{
		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
