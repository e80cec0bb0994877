/*
 * Helpers that read typed values at a property path in a System.Text.Json element and return null
 * instead of throwing. There is also an XmlWriter helper that skips null values and writes other
 * values in the invariant culture.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Xml;

namespace Xamarin.Utils {
	public static class JsonElementExtensions {
		public static JsonElement? FindProperty (this JsonElement element, params string [] path)
		{
			// Each name steps one level down. A non-object along the way or a missing name yields
			// null, and an empty path leaves the element itself.
			foreach (var name in path) {
				if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty (name, out element))
					return null;
			}
			if (element.ValueKind == JsonValueKind.Null || element.ValueKind == JsonValueKind.Undefined)
				return null;
			return element;
		}

		public static string GetStringProperty (this JsonElement element, params string [] path)
		{
			var value = element.FindProperty (path);
			return value?.ValueKind == JsonValueKind.String ? value.Value.GetString () : null;
		}

		public static bool? GetBooleanProperty (this JsonElement element, params string [] path)
		{
			// Only JSON true and false count, so the string "true" gives null.
			switch (element.FindProperty (path)?.ValueKind) {
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}

		public static int? GetInt32Property (this JsonElement element, params string [] path)
		{
			var value = element.FindProperty (path);
			// A number with a fraction, such as 1.5, or one outside the Int32 range gives null.
			if (value?.ValueKind == JsonValueKind.Number && value.Value.TryGetInt32 (out var rv))
				return rv;
			return null;
		}
	}

	public static class XmlWriterExtensions {
		public static void WriteNonNullElementString<T> (this XmlWriter writer, string localName, T value)
		{
			if (value is null)
				return;
			// The invariant culture writes 1.5 as "1.5" whatever the current culture is.
			writer.WriteElementString (localName, Convert.ToString (value, CultureInfo.InvariantCulture));
		}
	}
}
