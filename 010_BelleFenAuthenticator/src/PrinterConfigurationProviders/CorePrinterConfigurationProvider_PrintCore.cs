/*
 * Status codes returned by PrintCore calls; the provider only compares results against Success.
 */
namespace BelleFen.Authenticator.PrinterConfigurationProviders
{
	partial class CorePrinterConfigurationProvider
	{
		#region Definitions

		private enum PrintCoreCode
		{
			Success = 0,

			//GeneralFaults
			GeneralError = -30870,
			OutOfScope = -30871,
			NoDefaultPrinter = -30872
		}

		#endregion
	}
}
