/*
 * Wraps a Stream with the same byte-per-second limiting as the socket wrapper. Each read or write
 * asks Throttle, under a shared lock, for an allowance, moves at most that many bytes, and adds
 * them to TotalTransfered. Time is counted in milliseconds since the object was created. Throttle
 * also tracks when it was last called, so back-to-back calls get one millisecond's worth. A
 * request that would overrun the budget is cut to the bytes earned since the previous call.
 */
using System;
using System.IO;
using System.Threading;
using Gardalia.SocketClient;
using Gardalia.Interfaces;


namespace Gardalia.SocketClient
{ 
	public class ThrottledStreamWrapper: IDisposable
	{
		#region Variables
		protected double Percentage;
		protected long maxBytesPerSecond;
		protected long RequiredBytesPerMilli;
		protected long LastCheck;

		/// <summary>
		/// Auto-reset, so each Set from SetMaxBPS or SetPercentage releases at most one thread
		/// waiting in Throttle.
		/// </summary>
		private EventWaitHandle _updateEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

		protected DateTime StartTime = new DateTime(1,1,1);
		protected DateTime EndTime = new DateTime(1,1,1);
		
		protected long TotalTransfered = 0;

		/// <summary>
		/// -1 means not yet set; the constructor or SetMaxBPS sets it when a limit is given, and
		/// Throttle fills it in if it is still -1.
		/// </summary>
		protected long StartTransferTime = -1;
		
		private long lastTransferTime = -1;
		
		private Stream _innerstream;
		private readonly object lockobj = new object();
		
		
		#endregion
		
		public ThrottledStreamWrapper(Stream s, long MaxBPS):base()
		{
			_innerstream = s;
			
			if (MaxBPS > 0)
			{
				maxBytesPerSecond = MaxBPS;
				LastCheck = CurrentMilliseconds;
				Percentage = 0.5;
				RequiredBytesPerMilli = maxBytesPerSecond / 1000;
				if (RequiredBytesPerMilli < 1) { RequiredBytesPerMilli = 1; }
				StartTransferTime = CurrentMilliseconds;

			}
			else
			{
				Percentage = 1;
			}
		}


		
		protected long CurrentMilliseconds
		{
			get
			{
				DateTime dtNow = DateTime.Now;
    		// Field initialisers run before the constructor body, so created is already set when
    		// the constructor reads this, and the first values are near 0.
    		TimeSpan TimeSinceCreated = TimeSpan.FromTicks(dtNow.Ticks - created.Ticks);
    		long TicksNow = (long)TimeSinceCreated.TotalMilliseconds;
				return TicksNow;
			}
		}

public long MaxBytesPerSecond
{
	get
	{
		return this.maxBytesPerSecond;
	}
	set
	{
		this.maxBytesPerSecond = value;
		SetMaxBPS(value);
	}
}


public Stream stream
{
	get
	{
		return this._innerstream;
	}
}

		~ThrottledStreamWrapper()
		{
			Dispose(false);
		}
		
		public void Close()
		{
			this.Dispose();
		}
		

		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			int bufLenth;
			lock (lockobj)
			{
				bufLenth = Throttle(count);
			}
			// The stream is given the smaller of the request and the allowance.
			return _innerstream.BeginRead(buffer, offset, count < bufLenth ? count : bufLenth, callback, state);


		}
		
		public int EndRead(IAsyncResult asyncResult)
		{
			int bufLenth = _innerstream.EndRead(asyncResult);
			
			lock (lockobj)
			{
				TotalTransfered += bufLenth;
			}


			return bufLenth;
		}

		/// <summary>
		/// Stream.EndWrite returns nothing, so BeginWrite saves the length it passed for EndWrite
		/// to report and count. The field holds one value, so it matches EndWrite only while
		/// BeginWrite calls do not overlap.
		/// </summary>
		protected int _lastbeginsend = 0;
		
		public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			int iSize;
			lock (lockobj)
			{
				iSize = Throttle(count);
			}
			IAsyncResult res;
			if (count < iSize)
			{
				_lastbeginsend = count;
				res = _innerstream.BeginWrite(buffer, offset, count, callback, state);
			}
			else
			{
				_lastbeginsend = iSize;
				res = _innerstream.BeginWrite(buffer, offset, iSize, callback, state);
			}
			
			return res;
		}
		
		public int EndWrite(IAsyncResult asyncResult)
		{
			_innerstream.EndWrite(asyncResult);
			
			int bufLenth = _lastbeginsend;
			
			_lastbeginsend = 0;
			
			lock (lockobj)
			{
				TotalTransfered += bufLenth;
			}
			
			return bufLenth;
		}
		
		private DateTime created = DateTime.Now;
		
		public int Read(byte[] buffer, int offset, int size)
		{
			int bufLenth;
			lock (lockobj)
			{
				bufLenth = Throttle(size) ;
			}

			int iTemp;

			// Reads at most the allowance, and counts what the stream actually returned.
			if (size < bufLenth)
			{
				
				iTemp = _innerstream.Read(buffer, offset, size);
				
				lock (lockobj)
				{
					TotalTransfered += iTemp;
				}
				
				return iTemp;

			}
			else
			{
				// Try to read X bytes at a time, where X is the split speed
				iTemp = _innerstream.Read(buffer, offset, bufLenth);
				lock (lockobj)
				{
					TotalTransfered += iTemp;
				}
				return iTemp;

			}
			
			

		}
		
		public void Write(byte[] buffer, int offset, int size)
		{
			do
			{
				int bufLenth;
				lock (lockobj)
				{
					bufLenth = Throttle(size);
				}

				// When the allowance covers the rest, it is written in one call; otherwise only
				// the allowance is written, and the loop asks again for the remainder.
				if (size <= bufLenth)
				{
					lock (lockobj)
					{
						TotalTransfered += size;
					}
					_innerstream.Write(buffer, offset, size);
					size = 0;
				}
				else
				{
					lock (lockobj)
					{
						TotalTransfered += bufLenth;
					}
					_innerstream.Write(buffer, offset, bufLenth);
					
					offset += bufLenth;
					size -= bufLenth;
					
				}
			
			} while (size > 0);
		}
		
		protected int Throttle()
		{
            long lSleep = (CurrentMilliseconds - LastCheck);
            
            if (lSleep <= 0)
            {
				Thread.Sleep(1);
				lSleep = CurrentMilliseconds - LastCheck;
            }
			
			LastCheck = CurrentMilliseconds;
			
			int toReturn = Convert.ToInt32( RequiredBytesPerMilli * lSleep);
			return toReturn;

		}

		
		
		/// <summary>
		/// This function throttles the upload to the maximum speed
		/// </summary>
		/// <param name="currentSize">The most amount of bytes that should be returned.</param>
		/// <returns>The number of bytes to send</returns>
		protected int Throttle(int currentSize)
		{
			
			int toReturn = 0;
			
			
			if (Percentage >= 1 || RequiredBytesPerMilli <= 0)
			{
				toReturn = currentSize;
				return toReturn;
			}
			
			
			long currentTicks = CurrentMilliseconds;
			
			if (StartTransferTime < 0)
			{
				StartTransferTime = currentTicks;
			}
			if (lastTransferTime < 0)
			{
				lastTransferTime = currentTicks;
									
			}
			
			// Ticks since the last send
			long timesincelast = currentTicks - lastTransferTime;
			
			// Set the last transfer time to now
			lastTransferTime = currentTicks;
			
			// Within the same millisecond, the call waits up to 1 ms and grants one millisecond's
			// worth, not capped by currentSize; Read and Write take the smaller value themselves.
			if (timesincelast == 0)
			{
				// Called again within the same millisecond, so wait briefly
				
				_updateEvent.WaitOne(1, false);
				
				// We are OK to send RequiredBytesPerMilli since one should have passed by now
				toReturn = (int)RequiredBytesPerMilli;
				return toReturn;
				
			}
			
			// At 2 bytes per ms, 100 ms after the start the budget is 200 bytes.
			long MaxSent = (currentTicks - StartTransferTime) * RequiredBytesPerMilli;
			
			
			if (TotalTransfered > MaxSent)
			{
				
				// Over budget by toSend: 205 sent gives 5, so the call waits up to 5 / 2 + 1 = 3
				// ms, then returns 1 if signalled or repeats the check; 201 sent returns 1.
				long toSend =  TotalTransfered -  MaxSent;
				
				if ((RequiredBytesPerMilli - toSend) > 0)
				{
					toReturn =(int)( RequiredBytesPerMilli - toSend);
				}
				else if ((RequiredBytesPerMilli - toSend) == 0)
				{
					toReturn = 1; 
				}
				else
				{
					
					int mseconds = (int)(toSend / RequiredBytesPerMilli);
					
					//Wait until the excess has been used up, then try again
					if (_updateEvent.WaitOne(mseconds + 1, false))
						toReturn = 1;
					else
						return Throttle(currentSize);
				}
				
				
			
			}
			else
			{
				// If this can't be sent now, wait till its sendable
				if (TotalTransfered + currentSize > MaxSent)
				{
					// Under budget, but the whole request would overrun it: with 150 sent, a
					// 100-byte request and 10 ms since the previous call, 150 + 100 > 200, so 10 *
					// 2 = 20 bytes are allowed.
					toReturn = (int)(timesincelast * RequiredBytesPerMilli);

					return toReturn;
				}
				
				toReturn = currentSize;
				return toReturn;
				
			}
			
			return toReturn;
			
		}

		public void SetPercentage(int ThrottlePercent)
		{
			_updateEvent.Set();
			lock (lockobj)
			{
				// Only Percentage reaching 1 changes Throttle; lower values leave
				// RequiredBytesPerMilli as it was.
				Percentage = ThrottlePercent / 100.0;
				LastCheck = CurrentMilliseconds;
				maxBytesPerSecond = -1;
			}
		}
		
		public void ResetCounters()
		{
			lock (lockobj)
			{
				this.TotalTransfered = 0;
				this.StartTransferTime = CurrentMilliseconds;
				this.LastCheck = CurrentMilliseconds;
			}
		}
		
		public void SetMaxBPS(long MaxBPS)
		{
			// _updateEvent is null only after Dispose, so a disposed wrapper ignores new limits.
			if (_updateEvent == null)
				return;
			_updateEvent.Set();
			//Wait for all threads to quit waiting.
			Thread.Sleep(0);
			lock (lockobj)
			{
				if (MaxBPS > 0)
				{
					maxBytesPerSecond = MaxBPS;
					// The count restarts from now, but lastTransferTime keeps its previous value.
					TotalTransfered = 0;
					Percentage = 0.5;
					
					RequiredBytesPerMilli = maxBytesPerSecond / 1000;
					if (RequiredBytesPerMilli < 1)
						RequiredBytesPerMilli = 1;
					
					StartTransferTime = CurrentMilliseconds;
					LastCheck = CurrentMilliseconds;

				}
				else { Percentage = 1; }
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected void Dispose(bool disposing)
		{
			// The event is closed on the finalizer path too; the inner stream is closed only by an
			// explicit Dispose or Close.
			if (this._updateEvent != null)
			{
				this._updateEvent.Close();
				this._updateEvent = null;
			}
			if (disposing)
			{
				if (this._innerstream != null)
				{
					this._innerstream.Close();
					this._innerstream = null;
				}
			}

		}

	}
}
