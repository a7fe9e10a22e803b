using System;
using Gardalia.Interfaces;

namespace Gardalia.Synchronisation.DataTransfer
{
	/// <summary>
	/// Base of the queued data transfers: progress, speed and abort state shared by the
	/// IDataTransferObject members.
	/// </summary>
	public abstract class DataTransfer : SyncObject, IDataTransferObject
	{
		protected long _totalsize;
		protected long _position;
		protected long _bps;
		protected bool _inprocess;
		protected bool _hardaborted;
		protected bool _softaborted;
		protected bool _partial;
		protected long _maxbps;

		protected DataTransfer(IUserSession session, string uniqueIdentifier)
			: base(session, uniqueIdentifier)
		{
		}

		public event TransferStartedDelegate TransferStarted;
		public event ProgressChangedDelegate ProgressChanged;
		public event TransferFinishedDelegate TransferFinished;

		public long TotalSize { get { return _totalsize; } }
		public long CurrentBps { get { return _bps; } }
		public long CurrentPosition { get { return _position; } }
		public int PercentComplete { get { return _totalsize <= 0 ? 0 : (int)(_position * 100 / _totalsize); } }
		public virtual long Size { get { return _totalsize; } }
		public bool Aborted { get { return _hardaborted || _softaborted; } }
		public bool HardAborted { get { return _hardaborted; } }
		public bool SoftAborted { get { return _softaborted; } }
		public bool InProcess { get { return _inprocess; } }
		public abstract string Path { get; }
		public bool IsPartialTransfer { get { return _partial; } }

		public void ResetAbortFlag()
		{
			_hardaborted = false;
			_softaborted = false;
		}

		public void HardAbort(bool wait, bool fromFilesystem)
		{
			_hardaborted = true;
		}

		public void HardAbort(bool fromFilesystem)
		{
			HardAbort(false, fromFilesystem);
		}

		public void SoftAbort(bool priorityTransfer)
		{
			_softaborted = true;
		}

		public virtual void Fail(TransferFailedReason reason)
		{
			OnFinished(false, reason);
		}

		public void UpdateStream(long maxbps)
		{
			_maxbps = maxbps;
		}

		protected void OnStarted()
		{
			_inprocess = true;
			TransferStartedDelegate handler = TransferStarted;
			if (handler != null)
				handler(this);
		}

		protected void OnProgress(long position, long bps)
		{
			_position = position;
			_bps = bps;
			ProgressChangedDelegate handler = ProgressChanged;
			if (handler != null)
				handler(this);
		}

		protected void OnFinished(bool didcomplete, TransferFailedReason reason)
		{
			_inprocess = false;
			TransferFinishedDelegate handler = TransferFinished;
			if (handler != null)
				handler(this, didcomplete, reason);
		}

		public bool Equals(IDataTransferObject other)
		{
			return Equals((object)other);
		}
	}
}
