using System.Diagnostics;

namespace Gardalia.Objects
{
	/// <summary>
	/// The trace switch every component checks before writing a trace line.
	/// </summary>
	public static class LDTraceSwitches
	{
		public static readonly TraceSwitch GlobalSwitch = new TraceSwitch("GlobalSwitch", "Gardalia client tracing", "Warning");
	}
}
