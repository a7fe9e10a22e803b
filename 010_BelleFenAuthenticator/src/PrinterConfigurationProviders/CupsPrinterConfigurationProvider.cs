using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
	/// <summary>
	/// Lists the printers of the local CUPS server ("lpstat -v", Debian cups-client) on Unix. A
	/// printer whose device URI names a network host is on that server; the others are local.
	/// </summary>
	public class CupsPrinterConfigurationProvider
		: PrinterConfigurationProviderBase
	{
		protected override Boolean IsAvailable
		{
			get { return BelleFen.SystemInformation.OperatingSystem.PlatformID == BelleFen.SystemInformation.PlatformID.Unix; }
		}

		protected override void Initialize ()
		{
			// NOOP
		}

		public override IEnumerator<PrinterConfiguration> GetEnumerator ()
		{
			List<PrinterConfiguration> printers = new List<PrinterConfiguration> ();

			string output;
			try {
				var startInfo = new ProcessStartInfo ("lpstat", "-v") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
				startInfo.Environment ["LC_ALL"] = "C";
				using (var process = Process.Start (startInfo)) {
					process.ErrorDataReceived += (s, e) => { };
					process.BeginErrorReadLine ();
					output = process.StandardOutput.ReadToEnd ();
					process.WaitForExit ();
				}
			} catch (System.ComponentModel.Win32Exception) {
				// No CUPS client installed: no printers.
				return printers.GetEnumerator ();
			}

			string[] remotePrinterTypes = { "smb://", "ipp://", "ipps://", "lpd://", "dnssd://", "http://", "https://", "socket://" };
			foreach (Match match in Regex.Matches (output, @"^device for (?<name>[^:]+): (?<uri>\S+)", RegexOptions.Multiline)) {
				var printerName = match.Groups ["name"].Value;
				var deviceURI = match.Groups ["uri"].Value;
				var name = "localhost";

				var isLocal = !remotePrinterTypes.Any (rp => deviceURI.StartsWith (rp, StringComparison.OrdinalIgnoreCase));
				if (!isLocal) {
					// The host: the part after the scheme and any "user:password@", before a port or path.
					name = deviceURI.Substring (deviceURI.IndexOf ("://", StringComparison.Ordinal) + 3);
					if (name.Contains ("@")) {
						name = name.Substring (name.LastIndexOf ("@", StringComparison.Ordinal) + 1);
					}
					if (name.Contains ("/")) {
						name = name.Substring (0, name.IndexOf ("/", StringComparison.Ordinal));
					}
					if (name.Contains (":")) {
						name = name.Substring (0, name.IndexOf (":", StringComparison.Ordinal));
					}
				}

				printers.Add (new CupsPrinterConfiguration (printerName, isLocal, name));
			}

			return printers.GetEnumerator ();
		}
	}

	public class CupsPrinterConfiguration
		: PrinterConfiguration
	{
		internal CupsPrinterConfiguration (String name, Boolean isLocal, String server)
			: base (name, isLocal, server)
		{
		}
	}
}
