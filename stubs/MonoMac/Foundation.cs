// Stand-in for MonoMac.Foundation (the Cocoa Foundation binding, which does not exist on Linux):
// only the members Tunnelizer (003) and the BelleFen Mac folders (007, 010, 013) call.
using System;

namespace MonoMac.Foundation
{
	public delegate void NSAction ();

	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage (AttributeTargets.All)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector)
		{
		}
	}

	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	public class OutletAttribute : Attribute
	{
	}

	public class NSCoder
	{
	}

	public class NSObject : IDisposable
	{
		public NSObject ()
		{
		}

		public NSObject (IntPtr handle)
		{
		}

		public NSObject (NSCoder coder)
		{
		}

		public virtual void AwakeFromNib ()
		{
		}

		// Runs the action on the main thread and waits for it (inline when already there).
		public void InvokeOnMainThread (NSAction action)
		{
			MainLoop.Invoke (action, true);
		}

		// Queues the action for the main thread and returns at once.
		public void BeginInvokeOnMainThread (NSAction action)
		{
			MainLoop.Invoke (action, false);
		}

		public void Dispose ()
		{
		}

		// What the user's typed commands do to this object, and how "show" prints it.
		internal virtual void UserType (string text)
		{
			throw new ArgumentException (GetType ().Name + " cannot be typed into");
		}

		internal virtual void UserClick ()
		{
			throw new ArgumentException (GetType ().Name + " cannot be clicked");
		}

		internal virtual void UserSelect (string value)
		{
			throw new ArgumentException (GetType ().Name + " has nothing to select");
		}

		internal virtual string Describe ()
		{
			return GetType ().Name;
		}
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString (string value)
		{
			this.value = value;
		}

		public override string ToString ()
		{
			return value;
		}

		public override bool Equals (object obj)
		{
			return obj is NSString && ((NSString)obj).value == value;
		}

		public override int GetHashCode ()
		{
			return value == null ? 0 : value.GetHashCode ();
		}
	}

	public class NSDate : NSObject
	{
		public DateTime Value { get; private set; }

		public static implicit operator NSDate (DateTime value)
		{
			return new NSDate { Value = value };
		}
	}

	public class NSBundle : NSObject
	{
		static readonly NSBundle mainBundle = new NSBundle ();

		public static NSBundle MainBundle
		{
			get { return mainBundle; }
		}

		// The app's folder stands for the .app bundle.
		public string BundlePath
		{
			get { return AppContext.BaseDirectory; }
		}
	}

	public class NSProcessInfo : NSObject
	{
		static readonly NSProcessInfo processInfo = new NSProcessInfo ();

		public static NSProcessInfo ProcessInfo
		{
			get { return processInfo; }
		}

		public int ProcessIdentifier
		{
			get { return Environment.ProcessId; }
		}
	}

	public class NSUserNotification : NSObject
	{
		public const string NSUserNotificationDefaultSoundName = "DefaultSound";

		public string Title { get; set; }
		public string InformativeText { get; set; }
		public NSDate DeliveryDate { get; set; }
		public string SoundName { get; set; }
	}

	public class NSUserNotificationCenter : NSObject
	{
		static readonly NSUserNotificationCenter defaultCenter = new NSUserNotificationCenter ();

		public static NSUserNotificationCenter DefaultUserNotificationCenter
		{
			get { return defaultCenter; }
		}

		public Func<NSUserNotificationCenter, NSUserNotification, bool> ShouldPresentNotification { get; set; }

		// Notifications are shown on standard output, unless the delegate declines them.
		public void DeliverNotification (NSUserNotification notification)
		{
			if (ShouldPresentNotification == null || ShouldPresentNotification (this, notification))
				MainLoop.Print ("notification: " + notification.Title + ": " + notification.InformativeText);
		}
	}
}
