/*
 * Lists the printers known to the Mac print system, and is available only on Mac OS X.
 * GetEnumerator asks PrintCore for the printer array and reads each printer's name and device URI.
 * It uses the URI scheme to decide whether the printer is local and, for remote ones, which host
 * it is on. The entries are collected into a list before returning, so the native array can be
 * released in the finally block.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using MonoMac.CoreFoundation;

using BelleFen.SystemInformation;

namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
	public partial class CorePrinterConfigurationProvider
		: PrinterConfigurationProviderBase
	{
		#region Public Members

		protected override Boolean IsAvailable
		{
			get { return BelleFen.SystemInformation.OperatingSystem.PlatformID == BelleFen.SystemInformation.PlatformID.MacOSX; }
		}

		protected override void Initialize ()
		{
			// NOOP
		}

		public override IEnumerator<PrinterConfiguration> GetEnumerator ()
		{
			List<PrinterConfiguration> printers = new List<PrinterConfiguration> ();

			IntPtr printerList = IntPtr.Zero;
			// A failure throws before the try block, so there is no array to release yet.
			PrintCoreCode code = (PrintCoreCode)PMServerCreatePrinterList (IntPtr.Zero, ref printerList);

			if (code != PrintCoreCode.Success) {
				throw new InvalidOperationException ();
			}

			try {
				int printerCount = (int)CFArrayGetCount (printerList);

				for (int printerItr = 0; printerItr < printerCount; ++printerItr) {
					// The array and name functions follow the Core Foundation Get rule, so these
					// references are not released here.
					var printer = CFArrayGetValueAtIndex (printerList, printerItr);
					var printerNameRef = PMPrinterGetName (printer);
					var printerName = (string)new CFString (printerNameRef);

					var makeAndModelRef = IntPtr.Zero;
					code = (PrintCoreCode)PMPrinterGetMakeAndModelName (printer, ref makeAndModelRef);

					if (code != PrintCoreCode.Success) {
						throw new InvalidOperationException ();
					}

					var deviceURIRef = IntPtr.Zero;
					// A failed status throws; the finally block still releases printerList.
					code = (PrintCoreCode)PMPrinterCopyDeviceURI (printer, ref deviceURIRef);

					if (code != PrintCoreCode.Success) {
						throw new InvalidOperationException ();
					}

					// The URL string is not owned, so it is read before the URL that owns it is
					// released.
					var deviceURIStringRef = CFURLGetString (deviceURIRef);


					var deviceURI = (string)new CFString (deviceURIStringRef);
					// The URI came from a Copy function, so this method owns it and must release
					// it.
					CFRelease (deviceURIRef);
					var name = "localhost";

					string[] remotePrinterTypes = { "smb://", "ipp://", "lpd://", "dnssd://", "http://", "socket://" };
					// Any URI without one of these schemes, such as a USB device, counts as local
					// and keeps the server name "localhost".
					var isLocal = !remotePrinterTypes.Any (rp => deviceURI.StartsWith (rp, StringComparison.OrdinalIgnoreCase));

					if (!isLocal) {
						name = deviceURI;

						foreach (var printerType in remotePrinterTypes) {
							name = name.Replace (printerType, String.Empty);
						}

						if (name.Contains (":")) {
							name = name.Substring (0, name.IndexOf (":"));
						}

						if (name.Contains ("/")) {
							name = name.Substring (0, name.IndexOf ("/"));
						}
					}

					printers.Add (new CorePrinterConfiguration (printerName, isLocal, name));
				}
			} finally {
				CFRelease (printerList);
			}

			return printers.GetEnumerator ();
		}

		#endregion
	}

	public class CorePrinterConfiguration
		: PrinterConfiguration
	{
		internal CorePrinterConfiguration (String name, Boolean isLocal, String server)
			: base (name, isLocal, server)
		{
		}
	}
}
