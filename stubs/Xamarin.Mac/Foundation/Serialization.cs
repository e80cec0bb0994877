// Stand-in for Xamarin.Mac's Foundation serializers (NSJsonSerialization, NSKeyedArchiver) on Linux.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using P = Claunia.PropertyList;

namespace Foundation {
	public enum NSJsonReadingOptions : ulong {
	}

	public static class NSJsonSerialization {
		/// <summary>
		/// opt is ignored: a top-level value that is neither an object nor an array always fails
		/// here, while Foundation accepts one when fragments are allowed.
		/// </summary>
		public static NSObject Deserialize (NSData data, NSJsonReadingOptions opt, out NSError error)
		{
			error = null;
			try {
				using (var doc = JsonDocument.Parse (data.Bytes)) {
					var kind = doc.RootElement.ValueKind;
					if (kind != JsonValueKind.Object && kind != JsonValueKind.Array)
						throw new JsonException ("The JSON data is neither an object nor an array.");
					return FromJson (doc.RootElement);
				}
			} catch (JsonException e) {
				error = new NSError ((NSString) "NSCocoaErrorDomain", 3840, NSDictionary.FromObjectAndKey ((NSString) e.Message, (NSString) "NSDebugDescription"));
				return null;
			}
		}

		static NSObject FromJson (JsonElement e)
		{
			switch (e.ValueKind) {
			case JsonValueKind.Object:
				var dict = new NSDictionary ();
				foreach (var p in e.EnumerateObject ())
					dict.items [new NSString (p.Name)] = FromJson (p.Value);
				return dict;
			case JsonValueKind.Array:
				return NSArray.FromNSObjects (e.EnumerateArray ().Select (FromJson).ToArray ());
			case JsonValueKind.String:
				return new NSString (e.GetString ());
			case JsonValueKind.Number:
				return new NSNumber (e.TryGetInt64 (out var l) ? (object) l : e.GetDouble ());
			case JsonValueKind.True:
			case JsonValueKind.False:
				return new NSNumber (e.GetBoolean ());
			default:
				return new NSNull ();
			}
		}
	}

	public static class NSKeyedArchiver {
		public static NSData ArchivedDataWithRootObject (NSObject root)
		{
			var objects = new P.NSArray (new P.NSString ("$null"));
			var classes = new Dictionary<string, P.UID> ();

			P.UID Add (P.NSObject obj)
			{
				objects.Add (obj);
				return new P.UID ((ulong) (objects.Count - 1));
			}

			P.UID Class (params string [] hierarchy)
			{
				if (!classes.TryGetValue (hierarchy [0], out var uid)) {
					var cls = new P.NSDictionary ();
					cls.Add ("$classname", new P.NSString (hierarchy [0]));
					cls.Add ("$classes", new P.NSArray (hierarchy.Select (v => (P.NSObject) new P.NSString (v)).ToArray ()));
					classes [hierarchy [0]] = uid = Add (cls);
				}
				return uid;
			}

			P.NSArray Encode (IEnumerable<NSObject> values) => new P.NSArray (values.Select (v => (P.NSObject) EncodeObject (v)).ToArray ());

			P.UID EncodeObject (NSObject obj)
			{
				if (obj == null)
					return new P.UID ((ulong) 0);
				if (obj is NSString || obj is NSNumber || obj is NSData)
					return Add (PropertyList.ToPlist (obj));
				var entry = new P.NSDictionary ();
				var uid = Add (entry);
				switch (obj) {
				case NSDictionary d:
					entry.Add ("NS.keys", Encode (d.items.Keys));
					entry.Add ("NS.objects", Encode (d.items.Values));
					entry.Add ("$class", d is NSMutableDictionary ? Class ("NSMutableDictionary", "NSDictionary", "NSObject") : Class ("NSDictionary", "NSObject"));
					break;
				case NSArray a:
					entry.Add ("NS.objects", Encode (a.items));
					entry.Add ("$class", a is NSMutableArray ? Class ("NSMutableArray", "NSArray", "NSObject") : Class ("NSArray", "NSObject"));
					break;
				case NSSet s:
					entry.Add ("NS.objects", Encode (s.items));
					entry.Add ("$class", s is NSMutableSet ? Class ("NSMutableSet", "NSSet", "NSObject") : Class ("NSSet", "NSObject"));
					break;
				case NSDate date:
					entry.Add ("NS.time", date.SecondsSinceReferenceDate);
					entry.Add ("$class", Class ("NSDate", "NSObject"));
					break;
				// Only these types, plus strings, numbers and data, are archived; any other
				// object, NSNull included, throws ArgumentException, whereas Foundation archives
				// any object that supports NSCoding.
				default:
					throw new ArgumentException ($"{obj.GetType ().Name} cannot be archived.");
				}
				return uid;
			}

			var top = new P.NSDictionary ();
			top.Add ("root", EncodeObject (root));
			var archive = new P.NSDictionary ();
			archive.Add ("$version", 100000L);
			archive.Add ("$archiver", new P.NSString ("NSKeyedArchiver"));
			archive.Add ("$top", top);
			archive.Add ("$objects", objects);
			return new NSData (P.BinaryPropertyListWriter.WriteToArray (archive));
		}
	}
}
