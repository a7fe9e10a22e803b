/*
 * Callback that supplies the IBackupSetProxy used to edit and commit backup sets.
 */
namespace Gardalia.Delegates
{
	using Gardalia.Interfaces;

	public delegate IBackupSetProxy GetBackupProxyDelegate();
}
