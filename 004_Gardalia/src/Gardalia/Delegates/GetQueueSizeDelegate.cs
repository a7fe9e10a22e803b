/*
 * Callback that returns a queue's current size as an int.
 */
namespace Gardalia.Delegates
{
	public delegate int GetQueueSizeDelegate();
}
