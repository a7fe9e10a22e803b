using System.Runtime.InteropServices;

namespace BelleFen.Util.Api.WinNT
{
	/// <summary>
	/// The Windows networking calls of mpr.dll (connecting network shares).
	/// </summary>
	public static class Mpr
	{
		public enum RESOURCESCOPE
		{
			RESOURCE_CONNECTED = 1,
			RESOURCE_GLOBALNET = 2,
			RESOURCE_REMEMBERED = 3
		}

		public enum RESOURCETYPE
		{
			RESOURCETYPE_ANY = 0,
			RESOURCETYPE_DISK = 1,
			RESOURCETYPE_PRINT = 2
		}

		public enum RESOURCEDISPLAYTYPE
		{
			RESOURCEDISPLAYTYPE_GENERIC = 0,
			RESOURCEDISPLAYTYPE_DOMAIN = 1,
			RESOURCEDISPLAYTYPE_SERVER = 2,
			RESOURCEDISPLAYTYPE_SHARE = 3
		}

		public enum RESOURCEUSAGE
		{
			RESOURCEUSAGE_CONNECTABLE = 1,
			RESOURCEUSAGE_CONTAINER = 2
		}

		[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
		public class NETRESOURCE
		{
			public RESOURCESCOPE Scope;
			public RESOURCETYPE Type;
			public RESOURCEDISPLAYTYPE DisplayType;
			public RESOURCEUSAGE Usage;
			public string LocalName;
			public string RemoteName;
			public string Comment;
			public string Provider;
		}

		[DllImport( "mpr.dll", CharSet = CharSet.Unicode )]
		public static extern int WNetAddConnection2( NETRESOURCE netResource, string password, string username, int flags );

		[DllImport( "mpr.dll", CharSet = CharSet.Unicode )]
		public static extern int WNetCancelConnection2( string name, int flags, int force );
	}
}
