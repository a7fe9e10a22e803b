// Stand-in for nib loading (there are no .xib files): the window or view class whose [Register]
// name (or class name) is the nib name is created, every [Outlet] of it and of its owner gets a
// new control of the declared type, then AwakeFromNib runs. Loaded nibs are what the typed
// commands reach: the modal window or alert if one runs, else the shown windows and views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMac.AppKit;

namespace MonoMac.Foundation
{
	internal class Nib
	{
		static readonly List<Nib> loaded = new List<Nib> ();
		static readonly List<Nib> modal = new List<Nib> ();
		static long showCounter;

		internal readonly NSObject Owner;
		internal readonly NSObject Root;
		internal readonly List<KeyValuePair<string, NSObject>> Outlets = new List<KeyValuePair<string, NSObject>> ();
		long shown;

		internal Nib (NSObject owner, NSObject root)
		{
			Owner = owner;
			Root = root;
		}

		internal static Nib Load (NSObject owner, string nibName, Type baseType)
		{
			var type = FindType (owner.GetType ().Assembly, nibName, baseType) ?? baseType;
			var nib = new Nib (owner, Create (type));
			nib.Fill (owner);
			nib.Fill (nib.Root);
			lock (loaded)
				loaded.Add (nib);
			return nib;
		}

		internal void Awake ()
		{
			Root.AwakeFromNib ();
			Owner.AwakeFromNib ();
		}

		static Type FindType (Assembly preferred, string nibName, Type baseType)
		{
			var assemblies = new[] { preferred }.Concat (AppDomain.CurrentDomain.GetAssemblies ().Where (a => a != preferred));
			var types = assemblies.SelectMany (a => {
				try {
					return a.GetTypes ();
				} catch (ReflectionTypeLoadException ex) {
					return ex.Types.Where (t => t != null).ToArray ();
				}
			}).Where (t => !t.IsAbstract && baseType.IsAssignableFrom (t)).ToList ();
			return types.FirstOrDefault (t => t.GetCustomAttributes (typeof (RegisterAttribute), false).Cast<RegisterAttribute> ().Any (r => r.Name == nibName))
				?? types.FirstOrDefault (t => t.Name == nibName);
		}

		// Objects in a nib are made as Cocoa makes them, through the (IntPtr) constructor if any.
		static NSObject Create (Type type)
		{
			return (NSObject)(type.GetConstructor (new[] { typeof (IntPtr) }) != null
				? Activator.CreateInstance (type, IntPtr.Zero)
				: Activator.CreateInstance (type, true));
		}

		void Fill (NSObject target)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (var type = target.GetType (); type != typeof (NSObject); type = type.BaseType) {
				foreach (var member in type.GetMembers (flags).Where (m => m.IsDefined (typeof (OutletAttribute), false))) {
					var property = member as PropertyInfo;
					var field = member as FieldInfo;
					var memberType = property != null ? property.PropertyType : field.FieldType;
					var value = (NSObject)(property != null ? property.GetValue (target) : field.GetValue (target));
					if (value == null) {
						value = Create (memberType);
						if (property != null)
							property.SetValue (target, value);
						else
							field.SetValue (target, value);
					}
					Outlets.Add (new KeyValuePair<string, NSObject> (member.Name, value));
				}
			}
		}

		bool Visible
		{
			get {
				var window = Root as NSWindow;
				return window != null ? window.IsVisible : ((NSView)Root).IsShown;
			}
		}

		// Brings the nib of a window or view to the front of the command search order.
		internal static void Touch (NSObject root)
		{
			lock (loaded)
				foreach (var nib in loaded.Where (n => n.Root == root))
					nib.shown = ++showCounter;
		}

		internal static Nib Of (NSObject root)
		{
			lock (loaded)
				return loaded.FirstOrDefault (n => n.Root == root) ?? new Nib (root, root);
		}

		internal static void BeginModal (Nib nib)
		{
			lock (loaded)
				modal.Add (nib);
		}

		internal static void EndModal (Nib nib)
		{
			lock (loaded)
				modal.Remove (nib);
		}

		static List<Nib> Reachable ()
		{
			lock (loaded) {
				if (modal.Count > 0)
					return new List<Nib> { modal [modal.Count - 1] };
				return loaded.Where (n => n.Visible).OrderByDescending (n => n.shown).ToList ();
			}
		}

		internal static NSObject Find (string outlet)
		{
			return Reachable ().SelectMany (n => n.Outlets).Where (o => o.Key == outlet).Select (o => o.Value).FirstOrDefault ();
		}

		internal static void Show ()
		{
			var lines = new List<string> ();
			foreach (var nib in Reachable ()) {
				lines.Add (nib.Root.Describe ());
				lines.AddRange (nib.Outlets.Select (o => "  " + o.Key + ": " + o.Value.Describe ()));
			}
			if (lines.Count == 0)
				lines.Add ("no open window");
			MainLoop.Print (string.Join (Environment.NewLine, lines));
		}
	}
}
