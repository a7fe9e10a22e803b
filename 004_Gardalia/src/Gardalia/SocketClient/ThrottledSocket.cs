/*
 * Wraps a Socket so that sends and receives are held to a byte-per-second limit. Each transfer
 * method first asks Throttle, under a shared lock, how many bytes may move now. It passes at most
 * that many to the socket and adds the bytes moved to TotalTransfered. Throttle compares that
 * total with the rate times the milliseconds since StartTransferTime; when the total is ahead, it
 * shrinks the allowance or waits on the update event. SetMaxBPS and SetPercentage change the rate
 * and signal the event to release a waiting transfer, and ResetCounters restarts the count.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using Gardalia.Interfaces;

namespace Gardalia.SocketClient
{
	public class ThrottledSocket: IDisposable
	{
		protected double Percentage;
		protected long maxBytesPerSecond;
		/// <summary>
		/// Whole bytes allowed per millisecond; any positive limit below 1000 still gives 1.
		/// </summary>
		protected long RequiredBytesPerMilli;
		protected long LastCheck; 
		
		protected DateTime StartTime = new DateTime(1,1,1);
		protected DateTime EndTime = new DateTime(1,1,1);
		
		protected long TotalTransfered = 0;
		
		protected long StartTransferTime = 0;
			
		private Socket _socket;
		private IWaitObject _updateEvent;

		private readonly object lockobj = new object();
		
		public ThrottledSocket(IFactory factory, Socket sock, long MaxBPS)
		{
			_updateEvent = factory.GetWaitObject(false, true);
			
			_socket = sock;
			
	    if (MaxBPS > 0)
	    {
		    maxBytesPerSecond = MaxBPS;
		    LastCheck = CurrentMilliseconds;
		    Percentage = 0.5;
        // Integer division: MaxBPS 2500 gives 2 bytes per ms, and MaxBPS 500 gives 0, which is
        // raised to 1.
        RequiredBytesPerMilli = maxBytesPerSecond / 1000;
        if (RequiredBytesPerMilli < 1) { RequiredBytesPerMilli = 1; }
            
        StartTransferTime = CurrentMilliseconds;
	    }
	    else
	    {
		    // A Percentage of 1 makes Throttle pass every request through unchanged.
		    Percentage = 1;
	    }
				
		}
		
		
		protected long CurrentMilliseconds
		{
			get
      {
        // Milliseconds from the high-resolution monotonic timer, held as a long so it does not wrap.
        return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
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
		// The field is written before SetMaxBPS runs, and SetMaxBPS returns early once disposed,
		// so after Dispose the stored value changes but the rate does not.
		SetMaxBPS(value);
	}
}

public Socket socket
{
	get
	{
		return this._socket;
	}
}

public long Available
{
	get
	{
		return this._socket.Available;
	}
}
		~ThrottledSocket()
		{
			Dispose(false);
		}
        
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected void Dispose(bool disposing)
		{
			// The wait object is closed on both paths, but the socket only on an explicit Dispose.
			if (this._updateEvent != null)
			{
				this._updateEvent.Close();
				this._updateEvent = null;
			}
			if (disposing)
			{
				if (this._socket != null)
				{
					this._socket.Close();
					this._socket = null;
				}
			}
		}

		
		/// <summary>
		/// This function throttles the upload to the maximum speed
		/// </summary>
		/// <returns>The number of bytes to send</returns>
		protected int Throttle()
		{
            // Allowance is rate times milliseconds since LastCheck, sleeping 1 ms when none has
            // passed; at 2 bytes per ms a 15 ms gap gives 30.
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
		/// <param name="CurrentSize">The most amount of bytes that should be returned.</param>
		/// <returns>The number of bytes to send</returns>
		protected int Throttle(int CurrentSize)
		{
			int toReturn = 0;
			
			if (Percentage >= 1 || RequiredBytesPerMilli <= 0)
			{
				toReturn = CurrentSize;
			}
			else
			{
			
				long currentTicks = CurrentMilliseconds;
				
				// Bytes the rate permits since the transfer started; at 2 bytes per ms, 100 ms in,
				// this is 200.
				long MaxSent = (currentTicks - StartTransferTime) * RequiredBytesPerMilli;
		        		        
		        if (TotalTransfered > MaxSent)
		        {           
		        	// Excess over budget: with 205 sent, toSend is 5 and 2 - 5 is negative, so the
		        	// call waits up to 5 / 2 + 1 = 3 ms; with 201 or 202 sent it returns 1.
		        	long toSend =  TotalTransfered -  MaxSent;
		        	
		        	if ((RequiredBytesPerMilli - toSend) > 0)
		        	{
		        		toReturn = (int)(RequiredBytesPerMilli - toSend);
		        	}
		        	else if ((RequiredBytesPerMilli - toSend) == 0)
		        	{
		        		toReturn = 1; 
		        	}
		        	else
		        	{
		        		// A Set from SetMaxBPS or SetPercentage ends the wait early and grants a
		        		// single byte; a timeout repeats the whole check.
		        		int mseconds = (int)(toSend / RequiredBytesPerMilli);
		        		
		        		//Wait until the excess has been used up, then try again
		        		if (_updateEvent.WaitOne(mseconds + 1))
		        			toReturn = 1;
		        		else
		        			toReturn = Throttle(CurrentSize);
		        	}
		        }
                else
                    toReturn = CurrentSize;
            }
			
        
            return toReturn;

		}
		
		public void SetPercentage(int ThrottlePercent)
		{
			// Signalled before taking the lock, because a transfer waiting inside Throttle holds
			// that lock and must return before this can proceed.
			_updateEvent.Set();
			lock (lockobj)
			{
				// Throttle only checks whether this reaches 1: a value of 100 turns throttling
				// off, while lower values keep the existing per-millisecond rate.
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
					// Restarting the total and the start time measures the new rate from now, not
					// against earlier traffic.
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
		
		public void Close()
		{
			this.Dispose();
		}


    public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags flags, System.AsyncCallback callback, object state)
    {
      int iSize;
      lock (lockobj)
      {
        iSize = Throttle(count);
      }
      // The socket is given the smaller of the request and the allowance.
      return _socket.BeginReceive(buffer, offset, count < iSize ? count : iSize, flags, callback, state);
    }
    public int EndReceive(IAsyncResult asyncResult)
    {
      int i = _socket.EndReceive(asyncResult);
      lock (lockobj)
      {
        TotalTransfered += i;
      }
      return i;
    }
    public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags flags, System.AsyncCallback callback, object state)
    {
      int iSize;
      lock (lockobj)
      {
        iSize = Throttle(count);
      }
      return _socket.BeginSend(buffer, offset, count < iSize ? count : iSize, flags, callback, state);
    }
    public int EndSend(IAsyncResult asyncResult)
    {
      int i = _socket.EndSend(asyncResult);
      lock (lockobj)
      {
        TotalTransfered += i;
      }
      return i;
    }
    public int Receive(byte[] buffer, int offset, int size, SocketFlags flags)
    {
      int bufLenth;
      lock (lockobj)
      {
        bufLenth = Throttle(size);
      }
      // Reads at most the allowance, and counts what the socket actually returned.
      if (size < bufLenth)
      {
        int i = _socket.Receive(buffer, offset, size, flags);
        lock (lockobj)
        {
          TotalTransfered += i;
        }
        return i;
      }
      else
      {
        int i = _socket.Receive(buffer, offset, bufLenth, flags);
        lock (lockobj)
        {
          TotalTransfered += i;
        }
        return i;
      }
    }
    public void Send(byte[] buffer, int offset, int size, SocketFlags flags)
    {
      // Loops until every byte is sent; each pass counts the chunk before sending it, then
      // advances offset by the allowance.
      do
      {
        int iSize;
        lock (lockobj)
        {
          iSize = Throttle(size);
        }
        if (size <= iSize)
        {
          lock (lockobj)
          {
            TotalTransfered += size;
          }
          _socket.Send(buffer, offset, size, flags);
          size = 0;
        }
        else
        {
          lock (lockobj)
          {
            TotalTransfered += iSize;
          }
          _socket.Send(buffer, offset, iSize, flags);
          size -= iSize;
          offset += iSize;
        }
      } while (size > 0);
    }
    
	}
}
