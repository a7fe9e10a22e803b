/*
 * Exposes an appendable, scrollable list that ListViewAdapterLog writes log lines into.
 */
namespace Tunnelizer.Core.ControlAdapters
{
	public abstract class ListViewAdapter
	{
		public abstract void AddItem(object item);
		public abstract void ScrollToBottom();
	}
}
