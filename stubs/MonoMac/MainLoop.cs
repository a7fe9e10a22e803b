// Stand-in for the Cocoa main run loop: one queue of main-thread actions, pumped by
// NSApplication.Run, modal runs and alerts, and fed by InvokeOnMainThread/BeginInvokeOnMainThread
// and by the user's typed commands on standard input (type, click, select, show, quit).
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using MonoMac.AppKit;

namespace MonoMac.Foundation
{
	internal static class MainLoop
	{
		static readonly object gate = new object ();
		static readonly LinkedList<NSAction> queue = new LinkedList<NSAction> ();
		static Thread mainThread;
		static volatile bool terminated;

		internal static bool Terminated
		{
			get { return terminated; }
		}

		// The first thread that pumps is the main thread; the input reader starts with it.
		internal static void Start ()
		{
			lock (gate) {
				if (mainThread != null)
					return;
				mainThread = Thread.CurrentThread;
			}
			var input = new Thread (ReadInput) { IsBackground = true, Name = "stdin commands" };
			input.Start ();
		}

		internal static void Stop ()
		{
			terminated = true;
			Wake ();
		}

		internal static void Wake ()
		{
			lock (gate)
				Monitor.PulseAll (gate);
		}

		// Without a running main loop (or after it ended) the action runs at once on the caller.
		internal static void Invoke (NSAction action, bool wait)
		{
			if (mainThread == null || terminated || (wait && Thread.CurrentThread == mainThread)) {
				action ();
				return;
			}
			if (!wait) {
				Post (action);
				return;
			}
			ExceptionDispatchInfo error = null;
			using (var done = new ManualResetEventSlim ()) {
				NSAction call = delegate {
					try {
						action ();
					} catch (Exception ex) {
						error = ExceptionDispatchInfo.Capture (ex);
					} finally {
						done.Set ();
					}
				};
				LinkedListNode<NSAction> node;
				lock (gate) {
					node = queue.AddLast (call);
					Monitor.PulseAll (gate);
				}
				while (!done.Wait (50)) {
					if (!terminated)
						continue;
					bool removed;
					lock (gate) {
						removed = node.List != null;
						if (removed)
							queue.Remove (node);
					}
					if (removed)
						call ();
				}
			}
			if (error != null)
				error.Throw ();
		}

		static void Post (NSAction action)
		{
			lock (gate) {
				queue.AddLast (action);
				Monitor.PulseAll (gate);
			}
		}

		// Runs queued actions until done() holds or the application terminates.
		internal static void Pump (Func<bool> done)
		{
			Start ();
			while (true) {
				NSAction action;
				lock (gate) {
					while (queue.Count == 0 && !terminated && !done ())
						Monitor.Wait (gate, 100);
					if (terminated || done ())
						return;
					action = queue.First.Value;
					queue.RemoveFirst ();
				}
				action ();
			}
		}

		internal static void Print (string line)
		{
			lock (Console.Out) {
				Console.Out.WriteLine (line);
				Console.Out.Flush ();
			}
		}

		static void ReadInput ()
		{
			string line;
			while ((line = Console.In.ReadLine ()) != null) {
				var command = line;
				Post (() => Execute (command));
			}
		}

		// One typed command, run on the main thread as a user's action would be.
		static void Execute (string line)
		{
			var parts = line.Trim ().Split (new[] { ' ' }, 3);
			var verb = parts [0];
			var argument = parts.Length > 2 ? parts [2] : string.Empty;
			try {
				switch (verb) {
				case "":
					return;
				case "show":
					Nib.Show ();
					return;
				case "quit":
					NSApplication.SharedApplication.Terminate (NSApplication.SharedApplication);
					return;
				case "type":
				case "click":
				case "select":
					if (parts.Length < 2)
						throw new ArgumentException ("usage: " + verb + " <Outlet>" + (verb == "click" ? "" : " <text>"));
					var target = Nib.Find (parts [1]);
					if (target == null)
						throw new ArgumentException ("no outlet " + parts [1] + " in an open window");
					if (verb == "type")
						target.UserType (argument);
					else if (verb == "click")
						target.UserClick ();
					else
						target.UserSelect (argument);
					return;
				default:
					throw new ArgumentException ("commands: type <Outlet> <text>, click <Outlet>, select <Outlet> <value>, show, quit");
				}
			} catch (ArgumentException ex) {
				Print ("error: " + ex.Message);
			}
		}
	}
}
