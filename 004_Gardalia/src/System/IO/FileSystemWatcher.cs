/*
 * Watches a directory tree on macOS through FSEvents and turns native event batches into add,
 * remove, modify and rename actions for the owning LDFileSystemWatcher. All streams share one
 * background thread running a CoreFoundation run loop: the first StartDispatching creates it, and
 * the loop is stopped once the registry of live streams is empty. Start, stop and registry changes
 * all take the same lock. The same file also holds BytesPool64k, a locked pool that reuses byte
 * arrays grouped by their size rounded up to 64 KiB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace System.IO
{
	// File system version using FSEventStreamCreate()
    class FSEventWatcher : ILDFileWatcher
    {
        /// <summary>
        /// runthread and runloop are shared by every watcher. runloop is volatile because the
        /// starting thread polls it while the run-loop thread writes it.
        /// </summary>
        private static Thread runthread;
        private static volatile IntPtr runloop;

        /// <summary>
        /// Cleared on stop, and Callback then drops any batch that arrives later.
        /// </summary>
        private LDFileSystemWatcher parent;

        private IntPtr fseventstream;
        /// <summary>
        /// The delegate is kept in a field so it stays reachable while the native stream can still
        /// call it.
        /// </summary>
        private FSEventStreamCallback callback;

        /// <summary>
        /// Registry of live streams; when it is empty, ShouldStopRunLoop stops the shared loop.
        /// </summary>
        private static Dictionary<IntPtr, Object> watchers = new Dictionary<IntPtr, Object>();
        private static Object lockobj = new Object();

        /// <summary>
        /// Asks FSEvents to report only changes made after the stream is created.
        /// </summary>
        private const ulong FSEventStreamEventIdSinceNow = 0xFFFFFFFFFFFFFFFF;
        /// <summary>
        /// CFString naming the default run-loop mode, created once and used for every schedule
        /// call.
        /// </summary>
        private static IntPtr kCFRunLoopDefaultMode = CFStringCreateWithCString(IntPtr.Zero, "kCFRunLoopDefaultMode", 0);

        /// <summary>
        /// Matches the FSEvents callback: the path array, the flag array and the id array each hold
        /// numEvents entries.
        /// </summary>
        private delegate void FSEventStreamCallback(
            IntPtr streamRef,
            IntPtr clientCallBackInfo,
            int numEvents,
            IntPtr eventPaths,
            IntPtr eventFlags,
            IntPtr eventIds);

        /// <summary>
        /// Only WatchRoot and FileEvents are used; UseCFTypes is not set, so the event paths arrive
        /// as C strings.
        /// </summary>
        [Flags]
        private enum FSEventStreamCreateFlags : uint {
            None = 0x00000000,
            UseCFTypes = 0x00000001,
            NoDefer = 0x00000002,
            WatchRoot = 0x00000004,
            IgnoreSelf = 0x00000008,
            FileEvents = 0x00000010
        }

        [Flags]
        private enum FSEventStreamEventFlag : uint 
        {
            None = 0x00000000,
            MustScanSubDirs = 0x00000001,
            UserDropped = 0x00000002,
            KernelDropped = 0x00000004,
            EventIdsWrapped = 0x00000008,
            HistoryDone = 0x00000010,
            RootChanged = 0x00000020,
            FlagMount = 0x00000040,
            Unmount = 0x00000080
        }

        /// <summary>
        /// Item-level bits that Callback tests; they are reported because the stream is created
        /// with FileEvents.
        /// </summary>
        [Flags]
        private enum FSEventStreamEventFlagItem : uint
        {
            Created = 0x00000100,
            Removed = 0x00000200,
            InodeMetaMod = 0x00000400,
            Renamed = 0x00000800,
            Modified = 0x00001000,
            FinderInfoMod = 0x00002000,
            ChangeOwner = 0x00004000,
            XattrMod = 0x00008000,
            IsFile = 0x00010000,
            IsDir = 0x00020000,
            IsSymlink = 0x00040000
        }

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern IntPtr CFStringCreateWithCString (
            IntPtr allocator,
            [MarshalAs (UnmanagedType.LPStr)] string value,
            int encoding);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern IntPtr CFArrayCreate (
            IntPtr allocator,
            IntPtr[] values,
            int numValues,
            IntPtr callBacks);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, int index);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRelease (IntPtr cf);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern IntPtr CFRunLoopGetCurrent();

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern IntPtr CFRunLoopGetMain();

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRunLoopRun();

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern void CFRunLoopStop (IntPtr cfrunloopref);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
        private static extern int CFRunLoopRunInMode (IntPtr mode, double seconds, int returnAfterSourceHandled);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern IntPtr FSEventStreamCreate (
            IntPtr allocator,
            FSEventStreamCallback callback,
            IntPtr context,
            IntPtr pathsToWatch,
            ulong sinceWhen,
            double latency,
            FSEventStreamCreateFlags flags);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern int FSEventStreamStart (IntPtr streamRef);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern void FSEventStreamStop (IntPtr streamRef);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern void FSEventStreamRelease (IntPtr streamRef);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern void FSEventStreamInvalidate (IntPtr streamRef);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern void FSEventStreamScheduleWithRunLoop (IntPtr streamRef, IntPtr runLoop, IntPtr runLoopMode);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        private static extern void FSEventStreamUnscheduleFromRunLoop (IntPtr streamRef, IntPtr runLoop, IntPtr runLoopMode);

        /// <summary>
        /// Wraps Callback once per instance, so the same delegate goes to the native stream.
        /// </summary>
        public FSEventWatcher() {
            callback = new FSEventStreamCallback (Callback);
        }

        /// <summary>
        /// Body of the shared thread: it publishes its run loop, schedules and starts the first
        /// stream, then blocks in CFRunLoopRun until the loop is stopped.
        /// </summary>
        private static void RunLoop(object state)
        {
            IntPtr loop = CFRunLoopGetCurrent();
            // Setting runloop is what releases StartOnRunLoop from its wait.
            runloop = loop;

            IntPtr fseventstream = (IntPtr)state;
            FSEventStreamScheduleWithRunLoop(fseventstream, loop, kCFRunLoopDefaultMode);
            FSEventStreamStart(fseventstream);

            CFRunLoopRun();

            // The fields are cleared only if no newer thread has replaced this one after
            // ShouldStopRunLoop ran.
            lock (lockobj) {
                if (runthread == Thread.CurrentThread) {
                    runloop = IntPtr.Zero;
                    runthread = null;
                }
            }
        }

        /// <summary>
        /// The first stream starts the thread, which schedules that stream itself. Later streams
        /// are scheduled onto the run loop that is already running.
        /// </summary>
        private static void StartOnRunLoop(IntPtr fseventstream)
        {
            lock (lockobj) {
                if (runthread == null) {
                    runthread = new Thread(new ParameterizedThreadStart(RunLoop));
                    runthread.IsBackground = true;
                    runthread.Start(fseventstream);
                    // Waits under the lock until the new thread sets runloop. The thread takes no
                    // lock before that, so the wait cannot block it.
                    while (runloop == IntPtr.Zero)
                        Thread.Sleep(1);
                }
                else {
                    FSEventStreamScheduleWithRunLoop(fseventstream, runloop, kCFRunLoopDefaultMode);
                    FSEventStreamStart(fseventstream);
                }
            }
        }

        /// <summary>
        /// Stops the shared loop and forgets the thread only when no stream remains registered.
        /// </summary>
        private static void ShouldStopRunLoop()
        {
            lock (lockobj) {
                if (runthread != null && watchers.Count == 0) {
                    CFRunLoopStop(runloop);
                    runthread = null;
                    runloop = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Runs the same teardown as StopDispatching for a watcher that was never stopped.
        /// </summary>
        ~FSEventWatcher () {
            if (fseventstream == IntPtr.Zero)
                return;

            parent = null;

            if (fseventstream != IntPtr.Zero) {
                FSEventStreamStop(fseventstream);
                FSEventStreamInvalidate(fseventstream);
                FSEventStreamRelease(fseventstream);

                lock(lockobj) {
                    watchers.Remove (fseventstream);
                }

                fseventstream = IntPtr.Zero;

                ShouldStopRunLoop();
            }
        }

        /// <summary>
        /// Builds a one-path CFArray, creates the stream with a 2-second latency, registers it,
        /// then schedules it on the shared loop.
        /// </summary>
        public void StartDispatching (LDFileSystemWatcher fsw)
        {
            parent = fsw;

            IntPtr path = CFStringCreateWithCString (IntPtr.Zero, fsw.Path, 0x08000100);
            IntPtr paths_to_watch = CFArrayCreate (IntPtr.Zero, new IntPtr[] { path }, 1, IntPtr.Zero);

            fseventstream = FSEventStreamCreate (IntPtr.Zero, callback, IntPtr.Zero, paths_to_watch, 
                                                 FSEventStreamEventIdSinceNow, 2.0, FSEventStreamCreateFlags.WatchRoot | FSEventStreamCreateFlags.FileEvents);
            // The CFArray and CFString are released once FSEventStreamCreate has returned.
            CFRelease (paths_to_watch);
            CFRelease (path);

            lock(lockobj) {
                watchers.Add(fseventstream, this);
            }

            StartOnRunLoop(fseventstream);
        }

        /// <summary>
        /// Stopping twice is harmless, because the stream handle is zeroed after the first
        /// teardown.
        /// </summary>
        public void StopDispatching (LDFileSystemWatcher fsw)
        {
            parent = null;

            if (fseventstream != IntPtr.Zero) {
                // The stream is stopped, invalidated, then released, in that order, before it is
                // removed from the registry.
                FSEventStreamStop(fseventstream);
                FSEventStreamInvalidate(fseventstream);
                FSEventStreamRelease(fseventstream);
                
                lock(lockobj) {
                    watchers.Remove (fseventstream);
                }

                fseventstream = IntPtr.Zero;

                ShouldStopRunLoop();
            }
        }

        /// <summary>
        /// Copies the native arrays into managed ones, then maps each event to one DispatchEvents
        /// call, in batch order.
        /// </summary>
        private void Callback(
            IntPtr streamRef,
            IntPtr clientCallBackInfo,
            int numEvents,
            IntPtr eventPaths,
            IntPtr eventFlags,
            IntPtr eventIds)
        {
            // Reads parent into a local once, so a concurrent StopDispatching cannot null it
            // partway through the batch.
            LDFileSystemWatcher parent = this.parent;
            if (parent == null)
                return;

            // Collect the event info to a form that's more easily worked with
            String[] paths = new String[numEvents];
            uint[] event_flags = new uint[numEvents];
            ulong[] event_ids = new ulong[numEvents];

            // Paths and ids are read at pointer-size steps and flags at 4-byte steps.
            int intPtrSize = Marshal.SizeOf(typeof(IntPtr));
            for (int i = 0; i < numEvents; i++)
            {
                IntPtr itempath = Marshal.ReadIntPtr(eventPaths, i * intPtrSize);
                paths[i] = Marshal.PtrToStringAnsi(itempath);

                event_flags[i] = (uint)Marshal.ReadInt32(eventFlags, i * sizeof(uint));

                IntPtr itemid = Marshal.ReadIntPtr(eventIds, i * intPtrSize);
                event_ids[i] = (ulong)itemid.ToInt64();
            }
            
            //
			// The MacFSEventStream API will send renamed events in the following manner:
			//
			// Event-1: FlagRenamed = ON, FlagIsFile = ON, FlagIsDir = ON,  NewNameExists = ON
			// Event-2: FlagRenamed = ON, FlagIsFile = ON, FlagIsDir = OFF, NewNameExists = OFF

			RenamedEventArgs renameArgs = null;
        
			// Whenever there is a file move event, it is important to note that we will only ever get a FileMoved event if
			// we also got a FileRenamed event prior to it.
			for (int i = 0; i < numEvents; i++)
            {
				// Rename events
                if ((event_flags[i] & (uint)FSEventStreamEventFlagItem.Renamed) == (uint)FSEventStreamEventFlagItem.Renamed)
                {
                    // For a renamed event: a path that exists as a file is a new name, or an
                    // addition if no old name came before it. A missing path is an old name when
                    // the next event is also a rename, and a removal otherwise.
                    if (File.Exists(paths[i]))
                    {
                        // This method only ever sets renameArgs to null, so a non-null value here
                        // can only come from an earlier DispatchEvents call in this batch.
                        if (renameArgs != null) {
                            parent.DispatchEvents(LDFileAction.RenamedNewName, paths[i], ref renameArgs);
                        }
                        else {
                            parent.DispatchEvents(LDFileAction.Added, paths[i], ref renameArgs);
                        }

                        renameArgs = null;
                    }
                    else if ((i < numEvents - 1) && ((event_flags[i + 1] & (uint)FSEventStreamEventFlagItem.Renamed) == (uint)FSEventStreamEventFlagItem.Renamed)) {
						// Old file name
                        parent.DispatchEvents(LDFileAction.RenamedOldName, paths[i], ref renameArgs);
                    }
					else {
						// A rename with no following rename event is reported as a removal, such
						// as a move out of the watched tree.
						parent.DispatchEvents(LDFileAction.Removed, paths[i], ref renameArgs);
					}
                }
                else if ((event_flags[i] & (uint)FSEventStreamEventFlagItem.Created) == (uint)FSEventStreamEventFlagItem.Created)
                {
					// Created is tested before Removed, so an event with both bits set is reported
					// as Added.
					parent.DispatchEvents(LDFileAction.Added, paths[i], ref renameArgs);
                }
                else if ((event_flags[i] & (uint)FSEventStreamEventFlagItem.Removed) == (uint)FSEventStreamEventFlagItem.Removed)
                {
					parent.DispatchEvents(LDFileAction.Removed, paths[i], ref renameArgs);
                }
                else
                {
					// Any event without Renamed, Created or Removed is reported as Modified,
					// including metadata-only changes.
					parent.DispatchEvents(LDFileAction.Modified, paths[i], ref renameArgs);
                }
            }
        }
    }
}

namespace Gardalia.Mac
{
/// <summary>
/// A thread-safe pool of byte arrays, bucketed by length rounded up to a multiple of 65536; every
/// member takes the one lock on the dictionary.
/// </summary>
public static class BytesPool64k
{
	/// <summary>
	/// Rounds up to the next multiple of 65536: 70000 gives 1 plus 1, shifted, which is 131072;
	/// 65536 stays 65536; 0 stays 0.
	/// </summary>
	public static Int32 AlignedSize(Int32 size)
	{
		return ((((size & 0xFFFF) == 0) ? 0 : 1) + (size >> 16)) << 16;
	}
	/// <summary>
	/// A null array is ignored. Any other array is filed under the aligned size of its own length.
	/// </summary>
	public static void EnqueueBytes(Byte[] bytes)
	{
		if (bytes != null)
		{
			lock (__BytesPool)
			{
				__BytesList(bytes.Length).AddLast(bytes);
			}
		}
	}
	/// <summary>
	/// Returns the array most recently enqueued to that bucket, last in first out, or a new array
	/// of the aligned size when the bucket is empty.
	/// </summary>
	public static Byte[] DequeueBytes(Int32 size)
	{
		Byte[] newBytes = null;
		lock (__BytesPool)
		{
			LinkedList<Byte[]> newBytesList = __BytesList(size);
			if (newBytesList.Count > 0)
			{
				newBytes = newBytesList.Last.Value;
				newBytesList.RemoveLast();
			}
			else
			{
				newBytes = new Byte[AlignedSize(size)];
			}
		}
		return newBytes;
	}
	/// <summary>
	/// Gets the bucket for a size, creating it on first use; callers must already hold the pool
	/// lock.
	/// </summary>
	private static LinkedList<Byte[]> __BytesList(Int32 size)
	{
		LinkedList<Byte[]> newBytesList = null;
		Int32 N = BytesPool64k.AlignedSize(size);
		if (!__BytesPool.TryGetValue(N, out newBytesList))
			__BytesPool[N] = newBytesList = new LinkedList<Byte[]>();
		return newBytesList;
	}
	/// <summary>
	/// Maps an aligned size to its bucket, and also serves as the lock object for the whole pool.
	/// </summary>
	private static Dictionary<Int32, LinkedList<Byte[]>> __BytesPool = new Dictionary<Int32, LinkedList<Byte[]>>();
}
}
