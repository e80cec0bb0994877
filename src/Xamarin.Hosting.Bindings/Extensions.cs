/*
 * Converts an NSDictionary into a string-keyed managed dictionary, and prints arrays and
 * dictionaries to the console as indented text. The Dump overloads that take a property name and
 * an int indent print a header with the name and count, or "name: null", and then the body four
 * spaces deeper. The overloads that take a string indent print only the body and return silently
 * on null.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Foundation;
using ObjCRuntime;

namespace Xamarin.Hosting.Bindings {
	public static class Extensions {
		/// <summary>
		/// Keys become strings through ToString and values are cast to T. A value of another type
		/// throws InvalidCastException, and two keys with the same string form make Add throw.
		/// </summary>
		public static Dictionary<string, T> ToStringDictionary<T> (this NSDictionary dictionary)
			where T : NSObject
		{
			var dict = new Dictionary<string, T> (dictionary.Count ());

			foreach (var key in dictionary.Keys) {
				var value = dictionary [key];

				dict.Add (key.ToString (), (T) value);
			}

			return dict;
		}

		/// <summary>
		/// Elements are numbered from 1 and dumped eight spaces deeper than the header: indent 2
		/// puts the header at 2, "#1:" at 6 and the element's text at 10.
		/// </summary>
		public static void Dump (IDumpable [] array, string property, int indent)
		{
			if (array == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, array.Length);
				indent += 4;
				for (int i = 0; i < array.Length; i++) {
					Console.WriteLine ("{0}#{1}:", new string (' ', indent), i + 1);
					array [i].Dump (new string (' ', indent + 4));
				}
			}
		}

		public static void Dump (this NSArray obj, string indent)
		{
			if (obj == null)
				return;

			IndentMultiline (indent, obj.ToString ());
		}

		public static void Dump (this NSArray obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				// The element type comes from the first element only; an empty array prints "?".
				Console.WriteLine ("{0}{1} (array of {2} {3} instances):", new string (' ', indent), property, obj.Count, obj.Count > 0 ? Runtime.GetNSObject (obj.ValueAt (0)).GetType ().FullName : "?");

				IndentMultiline (new string (' ', indent + 4), obj.ToString ());
			}
		}

		public static void Dump (this NSDictionary obj, string indent)
		{
			if (obj == null)
				return;

			IndentMultiline (indent, obj.ToString ());
		}

		public static void Dump (this IDictionary obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, obj.Count);
				foreach (System.Collections.DictionaryEntry entry in obj)
					Console.WriteLine ("{0}{1} = {2}", new string (' ', indent + 4), entry.Key, entry.Value);
			}
		}

		public static void Dump (this NSDictionary obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, obj.Count);
				IndentMultiline (new string (' ', indent + 4), obj.ToString ());
			}
		}

		/// <summary>
		/// The indent is written before the first line and after every newline, so every line of
		/// msg gets the same prefix.
		/// </summary>
		static void IndentMultiline (string indent, string msg)
		{
			Console.Write (indent);
			Console.WriteLine (msg.Replace ("\n", "\n" + indent));
		}
	}
}
