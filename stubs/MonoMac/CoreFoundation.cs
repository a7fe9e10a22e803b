// Stand-in for MonoMac.CoreFoundation: CFUrl, CFString and CFIndex as 010 uses them. A handle
// here is a GCHandle to the managed object, so CFString can read back a CFUrl's text.
using System;
using System.Runtime.InteropServices;

namespace MonoMac.CoreFoundation
{
	public class CFUrl
	{
		readonly string url;

		CFUrl (string url)
		{
			this.url = url;
			Handle = GCHandle.ToIntPtr (GCHandle.Alloc (this));
		}

		public IntPtr Handle { get; private set; }

		public static CFUrl FromUrlString (string url, CFUrl baseurl)
		{
			return new CFUrl (url);
		}

		public override string ToString ()
		{
			return url;
		}
	}

	public class CFString
	{
		readonly string value;

		public CFString (IntPtr handle)
		{
			if (handle != IntPtr.Zero)
				value = Convert.ToString (GCHandle.FromIntPtr (handle).Target);
		}

		public static explicit operator string (CFString value)
		{
			return value.value;
		}
	}

	[StructLayout (LayoutKind.Sequential)]
	public struct CFIndex
	{
		IntPtr value;

		public static explicit operator int (CFIndex index)
		{
			return (int)index.value;
		}
	}
}
