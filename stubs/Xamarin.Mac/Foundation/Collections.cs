// Stand-in for Xamarin.Mac's Foundation collections (NSDictionary, NSArray, NSSet and their mutable kinds) on Linux; plist files go through plist-cil.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ObjCRuntime;
using P = Claunia.PropertyList;

namespace Foundation {
	public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>> {
		internal readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject> ();

		public static NSDictionary FromObjectAndKey (NSObject obj, NSObject key)
		{
			var rv = new NSDictionary ();
			rv.Set (key, obj);
			return rv;
		}

		public static NSDictionary FromFile (string path) => Load (path, new NSDictionary ());

		internal static T Load<T> (string path, T dict) where T : NSDictionary
		{
			if (!(PropertyList.Read (path) is P.NSDictionary root))
				return null;
			foreach (var kv in root)
				dict.items [new NSString (kv.Key)] = PropertyList.FromPlist (kv.Value);
			return dict;
		}

		public bool WriteToFile (string path, bool useAuxiliaryFile)
		{
			return PropertyList.Write (this, path, useAuxiliaryFile);
		}

		internal void Set (NSObject key, NSObject value)
		{
			items [key ?? throw new ArgumentNullException (nameof (key))] = value ?? throw new ArgumentNullException (nameof (value));
		}

		public NSObject this [string key] => this [new NSString (key)];

		public NSObject this [NSString key] => this [(NSObject) key];

		public NSObject this [NSObject key] => items.TryGetValue (key, out var value) ? value : null;

		public bool TryGetValue (NSObject key, out NSObject value) => items.TryGetValue (key, out value);

		public bool ContainsKey (NSObject key) => items.ContainsKey (key);

		public NSObject [] Keys => items.Keys.ToArray ();

		public NSObject [] Values => items.Values.ToArray ();

		public nuint Count => (nuint) items.Count;

		public NSObject MutableCopy ()
		{
			var rv = new NSMutableDictionary ();
			foreach (var kv in items)
				rv.items [kv.Key] = kv.Value;
			return rv;
		}

		public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();

		public override string ToString () => Describe (0);

		internal override string Describe (int level)
		{
			var sb = new StringBuilder ("{\n");
			foreach (var kv in items.OrderBy (kv => kv.Key.Describe (0), StringComparer.Ordinal))
				sb.Append (' ', 4 * (level + 1)).Append (kv.Key.Describe (level + 1)).Append (" = ").Append (kv.Value.Describe (level + 1)).Append (";\n");
			return sb.Append (' ', 4 * level).Append ('}').ToString ();
		}
	}

	public class NSMutableDictionary : NSDictionary {
		public static new NSMutableDictionary FromFile (string path) => Load (path, new NSMutableDictionary ());

		public void Add (NSObject key, NSObject value) => Set (key, value);

		public new NSObject this [NSString key] {
			get => base [key];
			set => Set (key, value);
		}

		public void LowlevelSetObject (IntPtr obj, IntPtr key) => Set (Runtime.GetNSObject (key), Runtime.GetNSObject (obj));
	}

	public class NSArray : NSObject {
		internal readonly List<NSObject> items = new List<NSObject> ();

		public static NSArray FromStrings (params string [] items) => FromNSObjects (items.Select (v => new NSString (v)).ToArray ());

		public static NSArray FromNSObjects (params NSObject [] items)
		{
			var rv = new NSArray ();
			rv.items.AddRange (items);
			return rv;
		}

		public nuint Count => (nuint) items.Count;

		public IntPtr ValueAt (nuint idx) => items [(int) idx].Handle;

		public T GetItem<T> (nuint index) where T : NSObject => items [(int) index] as T;

		public override string ToString () => Describe (0);

		internal override string Describe (int level)
		{
			return "(\n" + string.Concat (items.Select ((v, i) => new string (' ', 4 * (level + 1)) + v.Describe (level + 1) + (i < items.Count - 1 ? ",\n" : "\n"))) + new string (' ', 4 * level) + ")";
		}
	}

	public class NSMutableArray : NSArray {
		public void Add (NSObject obj) => items.Add (obj ?? throw new ArgumentNullException (nameof (obj)));
	}

	public class NSSet : NSObject, IEnumerable<NSObject> {
		internal readonly List<NSObject> items = new List<NSObject> ();

		public IEnumerator<NSObject> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();

		public override string ToString () => Describe (0);

		internal override string Describe (int level)
		{
			return "{(\n" + string.Join (",\n", items.Select (v => new string (' ', 4 * (level + 1)) + v.Describe (level + 1))) + "\n" + new string (' ', 4 * level) + ")}";
		}
	}

	public class NSMutableSet : NSSet {
		public void Add (NSObject obj)
		{
			if (!items.Contains (obj ?? throw new ArgumentNullException (nameof (obj))))
				items.Add (obj);
		}
	}

	static class PropertyList {
		internal static P.NSObject Read (string path)
		{
			try {
				return P.PropertyListParser.Parse (path);
			} catch (Exception) {
				return null;
			}
		}

		internal static bool Write (NSObject obj, string path, bool useAuxiliaryFile)
		{
			var target = useAuxiliaryFile ? path + "~" + Guid.NewGuid ().ToString ("N") : path;
			try {
				P.PropertyListParser.SaveAsXml (ToPlist (obj), new FileInfo (target));
				if (useAuxiliaryFile)
					File.Move (target, path, true);
				return true;
			} catch (Exception) {
				if (useAuxiliaryFile)
					File.Delete (target);
				return false;
			}
		}

		internal static NSObject FromPlist (P.NSObject obj)
		{
			switch (obj) {
			case P.NSDictionary d:
				var dict = new NSDictionary ();
				foreach (var kv in d)
					dict.items [new NSString (kv.Key)] = FromPlist (kv.Value);
				return dict;
			case P.NSArray a:
				return NSArray.FromNSObjects (a.Select (FromPlist).ToArray ());
			case P.NSSet s:
				var set = new NSSet ();
				set.items.AddRange (s.AllObjects ().Select (FromPlist));
				return set;
			case P.NSString s:
				return new NSString (s.Content);
			case P.NSNumber n:
				return new NSNumber (n.isBoolean () ? n.ToBool () : n.isInteger () ? (object) n.ToLong () : n.ToDouble ());
			case P.NSData d:
				return new NSData (d.Bytes);
			case P.NSDate d:
				return new NSDate (d.Date);
			default:
				throw new FormatException ($"Unsupported property list value: {obj?.GetType ().Name}");
			}
		}

		internal static P.NSObject ToPlist (NSObject obj)
		{
			switch (obj) {
			case NSDictionary d:
				var dict = new P.NSDictionary ();
				foreach (var kv in d.items)
					dict.Add ((string) (NSString) kv.Key, ToPlist (kv.Value));
				return dict;
			case NSArray a:
				return new P.NSArray (a.items.Select (ToPlist).ToArray ());
			case NSSet s:
				return new P.NSSet (s.items.Select (ToPlist).ToArray ());
			case NSString s:
				return new P.NSString (s);
			case NSNumber n:
				if (n.Value is bool b)
					return new P.NSNumber (b);
				return n.IsReal ? new P.NSNumber (n.Double) : new P.NSNumber (n.Int64);
			case NSData d:
				return new P.NSData (d.Bytes);
			case NSDate d:
				return new P.NSDate (d.Value);
			default:
				throw new ArgumentException ($"{obj?.GetType ().Name} is not a property list type");
			}
		}
	}
}
