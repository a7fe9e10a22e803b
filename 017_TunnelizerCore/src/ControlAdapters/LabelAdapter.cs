/*
 * Exposes a label's text to the presenter and the label-backed log.
 */
namespace Tunnelizer.Core.ControlAdapters
{
	public abstract class LabelAdapter
	{
		public abstract string Text { get; set; }
	}
}
