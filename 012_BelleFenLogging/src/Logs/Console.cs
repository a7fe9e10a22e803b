/*
 * Shows log lines in a console window: callers only queue lines, and a timer callback drains the
 * whole queue under its lock. Each buffer row remembers the line number it shows. An item whose
 * number is already on screen overwrites its row in place; a new one goes to the current row,
 * which then advances, or the buffer scrolls once the bottom is reached. Text is padded or cut to
 * the buffer width and coloured by log type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelleFen.Util.Extensions;
using OperatingSystem = BelleFen.SystemInformation.OperatingSystem;
using PlatformID = BelleFen.SystemInformation.PlatformID;

namespace BelleFen.Logging.Logs
{
	public class Console : LogBase
	{
		/// <summary>
		/// c_bufferHeight is the buffer row count set on Windows NT; c_queueTickRate is the drain
		/// delay in milliseconds.
		/// </summary>
		private const Int32
			c_bufferHeight = 1500,
			c_queueTickRate = 3;
		private readonly
			Timer m_timerQueue;
		private readonly
			Queue<LogItemLine> m_logItems;

		private Int32
			m_lineCurrent;
		/// <summary>
		/// Parallel to the buffer rows: index r holds the LineNumber last written to row r, and
		/// m_lineCurrent is the row where the next new line goes.
		/// </summary>
		private Int64[]
			m_lineNumbers;
		private readonly
			Boolean
			m_isEnabled = Environment.UserInteractive;


		public Console()
		{
			m_isEnabled = System.Console.In != null && System.Console.Out != null;

			if (m_isEnabled)
			{
				try
				{
					// Only on Win32NT is the window set to half the largest allowed size and the
					// buffer to window width by 1500 rows. An IOException here disables the log
					// and leaves the queue and timer unset.
					if (OperatingSystem.PlatformID == PlatformID.Win32NT)
					{
						System.Console.SetWindowSize(System.Console.LargestWindowWidth / 2, System.Console.LargestWindowHeight / 2);
						System.Console.SetBufferSize(System.Console.WindowWidth, c_bufferHeight);
					}
					m_logItems = new Queue<LogItemLine>();
					m_timerQueue = new Timer(OnQueueTick, null, c_queueTickRate, -1);
				}
				catch (System.IO.IOException)
				{
					// Service Apps Don't Like Setting Console Height
					m_isEnabled = false;
				}
			}
			LogLevel =
				LogLevels.Critical
				| LogLevels.Minimal
				| LogLevels.Limited
				| LogLevels.Normal
				| LogLevels.Debug;
		}


		#region Metadata

		public override String Description
		{
			get { return "Writes Lines & Exceptions to Console Output"; }
		}
		public override Boolean IsEnabled
		{
			get { return m_isEnabled; }
		}

		#endregion


		#region Methods

		protected internal override void WriteLine(LogItemLine logItem)
		{
			lock (m_logItems)
			{
				m_logItems.Enqueue(logItem);
			}
		}

		private void OnQueueTick(object state)
		{
			using(new Util.Threading.TimerPause(m_timerQueue, c_queueTickRate))
			{
				try
				{
					lock (m_logItems)
					{
						// The lock is held for the whole drain, so WriteLine callers wait until
						// queued lines are drawn, and lines appear in queue order.
						while (m_logItems.Any())
						{
							var item = m_logItems.Dequeue();
							Internal_WriteLine(item);
						}
					}
				}
				catch
				{ }
			}
		}
		private void Internal_WriteLine(LogItemLine logItem)
		{
			System.Console.CursorVisible = false;
			try
			{
				Int32 w = System.Console.BufferWidth,
				      bh = System.Console.BufferHeight,
				      mw = w - 2;

				// Allocate Line Numbers Array

				if (m_lineNumbers == null)
					m_lineNumbers = new Int64[bh];
				else if (bh != m_lineNumbers.Length)
				{
					// If the buffer shrank, the newest entries move to the front before
					// truncating. For example, length 1500 and bh 1000 copies indices 500 to 1499
					// down to 0 to 999. If it grew, Array.Resize appends zero entries.
					if (bh < m_lineNumbers.Length)
						Array.Copy(m_lineNumbers, m_lineNumbers.Length - bh, m_lineNumbers, 0, bh);
					Array.Resize(ref m_lineNumbers, bh);
				}

				// Items numbered below every number still recorded are dropped, because their row
				// has already scrolled away.
				if (logItem.LineNumber >= m_lineNumbers.Min())
				{
					Int32 mh = bh - 1,
					      c = m_lineCurrent;
					if (m_lineNumbers.Contains(logItem.LineNumber))
						c = Array.IndexOf(m_lineNumbers, logItem.LineNumber);

					// mw is the buffer width minus two, for example 118 for width 120. Padding
					// shorter lines to mw lets a rewritten row cover longer text left from before.
					var line = "{0,1}| {1}".FormatWithLimits(logItem.LogLevel, logItem.Text);
					var l = line.Length;
					if (l < mw)
						line = line.PadRight(mw);
					else if (l > mw)
						line = line.TrimRight(mw);

					System.Console.SetCursorPosition(0, c);
					try
					{
						switch (logItem.LogType)
						{
							case LogTypes.Normal:
								System.Console.ForegroundColor = System.ConsoleColor.Gray; break;
							case LogTypes.Debug:
								System.Console.ForegroundColor = System.ConsoleColor.Blue; break;
							case LogTypes.Warning:
								System.Console.ForegroundColor = System.ConsoleColor.Yellow; break;
							case LogTypes.Exception:
								System.Console.ForegroundColor = System.ConsoleColor.Red; break;
							case LogTypes.Header:
								System.Console.ForegroundColor = System.ConsoleColor.Cyan; break;
							case LogTypes.Background:
								System.Console.ForegroundColor = System.ConsoleColor.DarkGreen; break;
						}
						System.Console.Write(line);
					}
					finally
					{
						// Done in finally, so the row record and cursor stay in step even if
						// writing the text throws.
						m_lineNumbers[c] = logItem.LineNumber;
						System.Console.ResetColor();

						// Only a write at the current row moves down. At the last row (bh - 1),
						// WriteLine scrolls the buffer, so the record shifts up one index;
						// otherwise m_lineCurrent advances. An in-place overwrite returns the
						// cursor to the current row.
						if (c == m_lineCurrent)
						{
							System.Console.WriteLine();
							if (m_lineCurrent == mh)
								Array.Copy(m_lineNumbers, 1, m_lineNumbers, 0, bh - 1);
							else
								m_lineCurrent++;
						}
						else
							System.Console.SetCursorPosition(0, m_lineCurrent);

						IncrementLinesWritten(1);
					}
				}
			}
			finally
			{
				System.Console.CursorVisible = true;
			}
		}

		public override void Dispose()
		{
			if (m_timerQueue != null)
			{
				m_timerQueue.Change(-1, -1);
				m_timerQueue.Dispose();
			}
			base.Dispose();
		}

		#endregion
	}
}
