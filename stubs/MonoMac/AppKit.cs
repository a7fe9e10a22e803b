// Stand-in for MonoMac.AppKit (Cocoa's AppKit binding, which does not exist on Linux): only the
// members 003, 007, 010 and 013 call. Controls hold their state; Changed and Activated fire on the
// user's typed commands only, never on a value the code sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public enum NSApplicationTerminateReply
	{
		Cancel, Now, Later
	}

	public enum NSCellStateValue
	{
		Mixed = -1, Off, On
	}

	public enum NSAlertStyle
	{
		Warning, Informational, Critical
	}

	public class NSResponder : NSObject
	{
		public NSResponder ()
		{
		}

		public NSResponder (IntPtr handle) : base (handle)
		{
		}

		public NSResponder (NSCoder coder) : base (coder)
		{
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching (NSObject notification)
		{
		}

		public virtual NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			return NSApplicationTerminateReply.Now;
		}

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return false;
		}
	}

	public class NSApplication : NSResponder
	{
		static readonly object sync = new object ();
		static NSApplication sharedApplication;
		NSApplicationDelegate applicationDelegate;
		readonly List<Nib> modalSessions = new List<Nib> ();
		readonly HashSet<Nib> stoppedSessions = new HashSet<Nib> ();
		bool terminating;

		public static void Init ()
		{
			lock (sync)
				if (sharedApplication == null)
					sharedApplication = new NSApplication ();
		}

		public static NSApplication SharedApplication
		{
			get {
				Init ();
				return sharedApplication;
			}
		}

		// Creates the entry assembly's [Register("AppDelegate")] delegate, lets it launch, then runs
		// the main loop until the application terminates.
		public static void Main (string[] args)
		{
			var application = SharedApplication;
			var delegates = Assembly.GetEntryAssembly ().GetTypes ().Where (t => !t.IsAbstract && t.IsSubclassOf (typeof (NSApplicationDelegate))).ToList ();
			var type = delegates.FirstOrDefault (t => t.GetCustomAttributes (typeof (RegisterAttribute), false).Cast<RegisterAttribute> ().Any (r => r.Name == "AppDelegate")) ?? delegates.First ();
			MainLoop.Start ();
			application.applicationDelegate = (NSApplicationDelegate)Activator.CreateInstance (type);
			application.applicationDelegate.FinishedLaunching (null);
			application.Run ();
		}

		public NSWindow MainWindow { get; internal set; }

		public event EventHandler WillTerminate;

		// Re-entrant: every Run returns once the application terminates.
		public void Run ()
		{
			MainLoop.Pump (() => false);
		}

		// Asks the delegate, tells WillTerminate, then ends every run and modal loop (no exit).
		public void Terminate (NSObject sender)
		{
			lock (sync) {
				if (terminating || MainLoop.Terminated)
					return;
				terminating = true;
			}
			try {
				if (applicationDelegate != null && applicationDelegate.ApplicationShouldTerminate (this) != NSApplicationTerminateReply.Now)
					return;
				if (WillTerminate != null)
					WillTerminate (this, EventArgs.Empty);
				MainLoop.Stop ();
			} finally {
				lock (sync)
					terminating = false;
			}
		}

		internal void LastWindowClosed ()
		{
			if (applicationDelegate != null && applicationDelegate.ApplicationShouldTerminateAfterLastWindowClosed (this))
				Terminate (this);
		}

		// Runs the main loop for the window until StopModal, its closing or termination.
		public int RunModalForWindow (NSWindow window)
		{
			var nib = Nib.Of (window);
			window.OrderFront ();
			lock (modalSessions)
				modalSessions.Add (nib);
			Nib.BeginModal (nib);
			try {
				MainLoop.Pump (() => {
					lock (modalSessions)
						return stoppedSessions.Contains (nib) || !window.IsVisible;
				});
				lock (modalSessions)
					return stoppedSessions.Remove (nib) ? -1000 : -1001;
			} finally {
				Nib.EndModal (nib);
				lock (modalSessions)
					modalSessions.Remove (nib);
			}
		}

		public void StopModal ()
		{
			lock (modalSessions)
				if (modalSessions.Count > 0)
					stoppedSessions.Add (modalSessions [modalSessions.Count - 1]);
			MainLoop.Wake ();
		}
	}

	public class NSWindow : NSResponder
	{
		static readonly List<NSWindow> windows = new List<NSWindow> ();
		volatile bool visible;

		public NSWindow ()
		{
			lock (windows)
				windows.Add (this);
		}

		public NSWindow (IntPtr handle) : this ()
		{
		}

		public NSWindow (NSCoder coder) : this ()
		{
		}

		public string Title { get; set; }

		public event EventHandler WillClose;

		internal bool IsVisible
		{
			get { return visible; }
		}

		internal void OrderFront ()
		{
			visible = true;
			Nib.Touch (this);
		}

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			OrderFront ();
		}

		public void MakeMainWindow ()
		{
			NSApplication.SharedApplication.MainWindow = this;
			OrderFront ();
		}

		// Closing the last open window may end the application, as its delegate decides.
		public void Close ()
		{
			var wasVisible = visible;
			visible = false;
			if (WillClose != null)
				WillClose (this, EventArgs.Empty);
			MainLoop.Wake ();
			bool anyOpen;
			lock (windows)
				anyOpen = windows.Any (w => w.visible);
			if (wasVisible && !anyOpen)
				NSApplication.SharedApplication.BeginInvokeOnMainThread (NSApplication.SharedApplication.LastWindowClosed);
		}

		internal override string Describe ()
		{
			return "window \"" + Title + "\" (" + GetType ().Name + ")";
		}
	}

	public class NSWindowController : NSResponder
	{
		readonly string windowNibName;
		NSWindow window;

		public NSWindowController (IntPtr handle) : base (handle)
		{
		}

		public NSWindowController (NSCoder coder) : base (coder)
		{
		}

		public NSWindowController (string windowNibName)
		{
			this.windowNibName = windowNibName;
		}

		// Loads the nib on first use; the window is kept before AwakeFromNib, which may read it.
		public NSWindow Window
		{
			get {
				if (window == null && windowNibName != null) {
					var nib = Nib.Load (this, windowNibName, typeof (NSWindow));
					window = (NSWindow)nib.Root;
					nib.Awake ();
				}
				return window;
			}
		}

		public void Close ()
		{
			if (Window != null)
				Window.Close ();
		}
	}

	public class NSViewController : NSResponder
	{
		readonly string nibName;
		NSView view;

		public NSViewController (IntPtr handle) : base (handle)
		{
		}

		public NSViewController (NSCoder coder) : base (coder)
		{
		}

		public NSViewController (string nibName, NSBundle bundle)
		{
			this.nibName = nibName;
		}

		public NSView View
		{
			get {
				if (view == null && nibName != null) {
					var nib = Nib.Load (this, nibName, typeof (NSView));
					view = (NSView)nib.Root;
					nib.Awake ();
				}
				return view;
			}
		}
	}

	public class NSView : NSResponder
	{
		NSView[] subviews = new NSView[0];
		NSView superview;

		public NSView ()
		{
		}

		public NSView (IntPtr handle) : base (handle)
		{
		}

		public NSView (NSCoder coder) : base (coder)
		{
		}

		public bool Hidden { get; set; }

		public NSView[] Subviews
		{
			get { return subviews; }
			set {
				foreach (var old in subviews)
					old.superview = null;
				subviews = value ?? new NSView[0];
				foreach (var view in subviews) {
					view.superview = this;
					Nib.Touch (view);
				}
			}
		}

		internal bool IsShown
		{
			get { return !Hidden && superview != null; }
		}

		internal override string Describe ()
		{
			return "view " + GetType ().Name;
		}

		internal void CheckUsable (bool enabled)
		{
			if (Hidden || !enabled)
				throw new ArgumentException ("the control is " + (Hidden ? "hidden" : "disabled"));
		}

		internal string Flags (bool enabled)
		{
			return (enabled ? "" : " disabled") + (Hidden ? " hidden" : "");
		}
	}

	public class NSControl : NSView
	{
		public NSControl ()
		{
			Enabled = true;
			StringValue = string.Empty;
		}

		public bool Enabled { get; set; }

		public virtual string StringValue { get; set; }

		public event EventHandler Activated;

		internal void RaiseActivated ()
		{
			if (Activated != null)
				Activated (this, EventArgs.Empty);
		}
	}

	public class NSButton : NSControl
	{
		NSCellStateValue state;
		bool hasState;

		public NSButton ()
		{
			Title = string.Empty;
		}

		public string Title { get; set; }

		// A button whose state the code sets is a check box: a click toggles it.
		public NSCellStateValue State
		{
			get { return state; }
			set {
				state = value;
				hasState = true;
			}
		}

		internal override void UserClick ()
		{
			CheckUsable (Enabled);
			if (hasState)
				state = state == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			RaiseActivated ();
		}

		internal override void UserSelect (string value)
		{
			if (value != "on" && value != "off")
				throw new ArgumentException ("select a button with on or off");
			CheckUsable (Enabled);
			State = value == "on" ? NSCellStateValue.On : NSCellStateValue.Off;
			RaiseActivated ();
		}

		internal override string Describe ()
		{
			return "button \"" + Title + "\"" + (hasState ? " " + state.ToString ().ToLowerInvariant () : "") + Flags (Enabled);
		}
	}

	public class NSTextField : NSControl
	{
		public event EventHandler Changed;

		internal override void UserType (string text)
		{
			CheckUsable (Enabled);
			StringValue = text;
			if (Changed != null)
				Changed (this, EventArgs.Empty);
		}

		internal override string Describe ()
		{
			return "text \"" + StringValue + "\"" + Flags (Enabled);
		}
	}

	public class NSSecureTextField : NSTextField
	{
		internal override string Describe ()
		{
			return "secure text \"" + new string ('*', StringValue.Length) + "\"" + Flags (Enabled);
		}
	}

	public class NSComboBox : NSTextField
	{
		readonly List<NSObject> values = new List<NSObject> ();

		public NSObject[] Values
		{
			get { return values.ToArray (); }
		}

		public NSObject SelectedValue { get; private set; }

		public void RemoveAll ()
		{
			values.Clear ();
			SelectedValue = null;
		}

		public void Add (NSObject value)
		{
			values.Add (value);
		}

		public void Select (NSObject value)
		{
			SelectedValue = values.FirstOrDefault (v => v.Equals (value));
			StringValue = SelectedValue == null ? string.Empty : SelectedValue.ToString ();
		}

		internal override void UserSelect (string value)
		{
			CheckUsable (Enabled);
			if (!values.Any (v => v.ToString () == value))
				throw new ArgumentException ("no value " + value);
			Select (values.First (v => v.ToString () == value));
		}

		internal override string Describe ()
		{
			return "combo \"" + StringValue + "\" of [" + string.Join (", ", values) + "]" + Flags (Enabled);
		}
	}

	public class NSTextView : NSView
	{
		public NSTextView ()
		{
			Value = string.Empty;
		}

		public string Value { get; set; }

		internal override void UserType (string text)
		{
			CheckUsable (true);
			Value = text;
		}

		internal override string Describe ()
		{
			return "text \"" + Value + "\"" + Flags (true);
		}
	}

	public class NSBox : NSView
	{
	}

	public class NSLevelIndicator : NSControl
	{
	}

	public class NSProgressIndicator : NSView
	{
		public void StartAnimation (NSObject sender)
		{
		}
	}

	public class NSImage : NSObject
	{
		// No image is decoded; a missing stream is tolerated.
		public static NSImage FromStream (Stream stream)
		{
			return new NSImage ();
		}
	}

	public class NSImageView : NSControl
	{
		public NSImage Image { get; set; }
	}

	public class NSToolbar : NSObject
	{
		public bool Visible { get; set; }
	}

	public class NSToolbarItem : NSObject
	{
		public NSToolbarItem ()
		{
			Enabled = true;
		}

		public bool Enabled { get; set; }
		public string Label { get; set; }
		public NSImage Image { get; set; }

		public event EventHandler Activated;

		internal override void UserClick ()
		{
			if (!Enabled)
				throw new ArgumentException ("the item is disabled");
			if (Activated != null)
				Activated (this, EventArgs.Empty);
		}

		internal override string Describe ()
		{
			return "toolbar item \"" + Label + "\"" + (Enabled ? "" : " disabled");
		}
	}

	public class NSTableColumn : NSObject
	{
		public string Identifier { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public virtual int GetRowCount (NSTableView tableView)
		{
			return 0;
		}

		public virtual NSObject GetObjectValue (NSTableView tableView, NSTableColumn tableColumn, int row)
		{
			return null;
		}
	}

	public class NSTableView : NSControl
	{
		public NSTableView ()
		{
			SelectedRow = -1;
		}

		public NSTableViewDataSource DataSource { get; set; }

		public int SelectedRow { get; private set; }

		public int SelectedRowCount
		{
			get { return SelectedRow < 0 ? 0 : 1; }
		}

		int RowCount
		{
			get { return DataSource == null ? 0 : DataSource.GetRowCount (this); }
		}

		// Rows are chosen by number, from 0.
		internal override void UserSelect (string value)
		{
			CheckUsable (Enabled);
			int row;
			if (!int.TryParse (value, out row) || row < -1 || row >= RowCount)
				throw new ArgumentException ("select a row from 0 to " + (RowCount - 1));
			SelectedRow = row;
		}

		internal override string Describe ()
		{
			return "table of " + RowCount + " rows, selected " + SelectedRow + Flags (Enabled);
		}
	}

	// Shown on standard output; waits for a click on one of its buttons, named by their titles.
	public class NSAlert : NSObject
	{
		readonly List<NSButton> buttons = new List<NSButton> ();

		public string MessageText { get; set; }

		public NSAlertStyle AlertStyle { get; set; }

		public NSButton AddButton (string title)
		{
			var button = new NSButton { Title = title };
			buttons.Add (button);
			return button;
		}

		public int RunModal ()
		{
			if (buttons.Count == 0)
				AddButton ("OK");
			var chosen = -1;
			var nib = new Nib (this, this);
			for (var i = 0; i < buttons.Count; i++) {
				var index = i;
				buttons [i].Activated += (sender, e) => {
					chosen = index;
					MainLoop.Wake ();
				};
				nib.Outlets.Add (new KeyValuePair<string, NSObject> (buttons [i].Title.Replace (" ", ""), buttons [i]));
			}
			MainLoop.Print (Describe () + " - click " + string.Join (" or ", nib.Outlets.Select (o => o.Key)));
			Nib.BeginModal (nib);
			try {
				MainLoop.Pump (() => chosen >= 0);
			} finally {
				Nib.EndModal (nib);
			}
			return 1000 + Math.Max (chosen, 0);
		}

		internal override string Describe ()
		{
			return AlertStyle.ToString ().ToLowerInvariant () + " alert \"" + MessageText + "\"";
		}
	}
}
