using System;
using System.Runtime.CompilerServices;
using BelleFen.Copyright;

[assembly: ExternalCopyright(License.MIT, "Snappier", "2024", "Snappier authors")]
[assembly: ExternalCopyright(License.MIT, "K4os LZ4", "2022", "Milosz Krajewski")]
[assembly: ExternalCopyright(License.Apache2, "Snappier", "1999", "duplicate name")]
// Tests share the static log targets and the fixed discovery port.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelleFen.Tests
{
	static class Setup
	{
		/// <summary>Bug reports go to a closed local port, never to the code's own host.</summary>
		[ModuleInitializer]
		internal static void Init()
		{
			Environment.SetEnvironmentVariable("BELLEFEN_BUGREPORT_URL", "http://127.0.0.1:9/Submit");
		}
	}
}
