/*
 * Callback types for closing, quitting, and restarting with startup options.
 */
namespace Gardalia.Delegates
{
	public delegate void CloseDelegate();

	public delegate void QuitDelegate(bool failed);

	public delegate void RestartGardaliaDelegate(bool showWelcome, bool runIntegrity, bool skipLoginCheck);
}
