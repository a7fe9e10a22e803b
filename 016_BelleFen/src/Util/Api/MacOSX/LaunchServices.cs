using System;
using System.Runtime.InteropServices;

namespace BelleFen.Util.Api.MacOSX
{
	/// <summary>
	/// The Launch Services calls of the macOS CoreServices framework (opening URLs and files).
	/// </summary>
	public static class LaunchServices
	{
		[DllImport( "/System/Library/Frameworks/CoreServices.framework/CoreServices" )]
		public static extern int LSOpenCFURLRef( IntPtr url, IntPtr launchedUrl );
	}
}
