namespace Gardalia.Interfaces
{
	/// <summary>
	/// A worker that can be started, waited on and aborted.
	/// </summary>
	public interface ICompletable
	{
		/// <summary>
		/// Tells the worker to perform it's goal non-synchronously.
		/// </summary>
		void Complete();

		/// <summary>
		/// Tell the caller to wait until it has finished what it's doing.
		/// </summary>
		/// <param name="timeout">True if it also needs to wait for a timeout.</param>
		void WaitForFinish(bool timeout);

		/// <summary>
		/// Set to true if we waited for a timeout.
		/// </summary>
		bool TimedOut { get; }

		/// <summary>
		/// Tell the worker to finish.
		/// </summary>
		void Abort();
	}
}
