/*
 * P/Invoke declarations for the Core Foundation and PrintCore functions that the printer
 * enumeration calls. PrintCore calls return Int32 status codes, which the caller casts to
 * PrintCoreCode, and hand results back through ref pointers. Under the Core Foundation naming
 * rule, results of Create or Copy functions are owned and must be passed to CFRelease, while
 * results of Get functions are not owned.
 */
using System;
using System.Runtime.InteropServices;

using MonoMac.CoreFoundation;

namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
	partial class CorePrinterConfigurationProvider
	{
		#region CoreFoundation Imports (/System/Library/Frameworks/CoreFoundation.framework)

		/// <summary>
		/// Full path to the PrintCore binary, shared by every PrintCore import below.
		/// </summary>
		private const string PrintCoreLibrary = "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/PrintCore.framework/PrintCore";

		[DllImport ("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern IntPtr CFArrayGetValueAtIndex (IntPtr HandleRef, Int32 index);

		[DllImport ("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern CFIndex CFArrayGetCount (IntPtr theArray);

		[DllImport ("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern IntPtr CFURLGetString (IntPtr anURL);

		/// <summary>
		/// Drops one reference to an owned Core Foundation object, such as the printer list or a
		/// copied URL.
		/// </summary>
		[DllImport ("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		private static extern void CFRelease (IntPtr cf);

		#endregion

		#region PrintCore Imports (/System/Library/Frameworks/ApplicationServices.framework/Frameworks/PrintCore.framework)

		/// <summary>
		/// Creates an owned array of printers; the server pointer is passed as IntPtr.Zero by the
		/// caller.
		/// </summary>
		[DllImport (PrintCoreLibrary)]
		private static extern Int32 PMServerCreatePrinterList (IntPtr server, ref IntPtr printerList);

		[DllImport (PrintCoreLibrary)]
		private static extern IntPtr PMPrinterGetName (IntPtr printer);

		[DllImport (PrintCoreLibrary)]
		private static extern Int32 PMPrinterGetMakeAndModelName (IntPtr printer, ref IntPtr makeAndModel);

		/// <summary>
		/// Copies the device URL, so the caller owns the result and must release it.
		/// </summary>
		[DllImport (PrintCoreLibrary)]
		private static extern Int32 PMPrinterCopyDeviceURI (IntPtr printer, ref IntPtr deviceURI);

		#endregion
	}
}
