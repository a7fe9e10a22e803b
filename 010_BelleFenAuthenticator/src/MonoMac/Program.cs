/*
 * Entry point: attaches AssemblyResolver, then starts Cocoa from a separate method.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace BelleFen.Authenticator.MonoMac
{
	public class MainClass
	{
		public MainClass()
		{
		}

		public static void Main(string[] args)
		{
			AssemblyResolver.Attach();
			// InternalMain, which references NSApplication, is compiled only after the resolver is
			// attached.
			InternalMain(args);
		}
		
		static void InternalMain(string[] args)
		{
			NSApplication.Init();
			NSApplication.Main(args);
		}
	}
}
