/*
 * Callback that receives the identifier of a file whose change is logged.
 */
namespace Gardalia.Factory.Windows.Metadata
{
	public delegate void LogChangeDelegate(string fileid);
}
