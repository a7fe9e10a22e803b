/*
 * Entry point that initializes AppKit, then runs its event loop with the given arguments.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace Tunnelizer
{
	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			NSApplication.Main (args);
		}
	}
}
