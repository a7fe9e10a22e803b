namespace Gardalia.Interfaces
{
	/// <summary>
	/// A platform event that threads wait on; IFactory.GetWaitObject makes them.
	/// </summary>
	public interface IWaitObject
	{
		void Set();

		void Reset();

		bool WaitOne();

		bool WaitOne(int millisecondsTimeout);

		bool WaitOne(int millisecondsTimeout, bool exitContext);

		void Close();

		bool IsSet { get; }
	}
}
