// Stand-in for Xamarin.Mac's Foundation values (NSString, NSNumber, NSData, NSDate, NSUrl, NSUuid, NSError, NSBundle, NSThread) on Linux.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Foundation {
	public class NSString : NSObject {
		readonly string value;

		public NSString (string str)
		{
			value = str ?? throw new ArgumentNullException (nameof (str));
		}

		public static explicit operator NSString (string str) => str == null ? null : new NSString (str);

		public static implicit operator string (NSString str) => str?.value;

		public override string ToString () => value;

		public override bool Equals (object obj) => obj is NSString s && s.value == value;

		public override int GetHashCode () => value.GetHashCode ();

		internal override string Describe (int level)
		{
			if (value.Length > 0 && value.All (c => char.IsLetterOrDigit (c) || c == '_'))
				return value;
			return "\"" + value.Replace ("\\", "\\\\").Replace ("\"", "\\\"").Replace ("\n", "\\n") + "\"";
		}
	}

	public class NSNumber : NSObject {
		readonly object value;

		internal NSNumber (object value)
		{
			this.value = value;
		}

		public NSNumber (int value) : this ((object) value)
		{
		}

		public NSNumber (bool value) : this ((object) value)
		{
		}

		public static NSNumber FromBoolean (bool value) => new NSNumber (value);

		public static NSNumber FromInt32 (int value) => new NSNumber (value);

		public static NSNumber FromInt64 (long value) => new NSNumber ((object) value);

		public static NSNumber FromFloat (float value) => new NSNumber ((object) value);

		internal bool IsReal => value is double || value is float;

		internal long Int64 => value switch {
			bool b => b ? 1 : 0,
			double d => (long) d,
			float f => (long) f,
			ulong u => (long) u,
			_ => Convert.ToInt64 (value),
		};

		internal double Double => value switch {
			bool b => b ? 1 : 0,
			ulong u => u,
			_ => Convert.ToDouble (value),
		};

		internal object Value => value;

		public int Int32Value => (int) Int64;

		public long Int64Value => Int64;

		public ulong UInt64Value => value switch {
			ulong u => u,
			double d => (ulong) d,
			float f => (ulong) f,
			_ => (ulong) Int64,
		};

		public bool BoolValue => Double != 0;

		public float FloatValue => (float) Double;

		public override bool Equals (object obj)
		{
			if (!(obj is NSNumber n))
				return false;
			if (IsReal || n.IsReal)
				return Double == n.Double;
			return value is ulong || n.value is ulong ? UInt64Value == n.UInt64Value : Int64 == n.Int64;
		}

		public override int GetHashCode () => Double.GetHashCode ();

		public override string ToString ()
		{
			if (IsReal)
				return Double.ToString ("R", CultureInfo.InvariantCulture);
			return value is ulong u ? u.ToString (CultureInfo.InvariantCulture) : Int64.ToString (CultureInfo.InvariantCulture);
		}
	}

	public class NSData : NSObject {
		internal NSData (byte [] bytes)
		{
			Bytes = bytes;
		}

		internal byte [] Bytes { get; }

		public static NSData FromFile (string path)
		{
			try {
				return new NSData (File.ReadAllBytes (path));
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return null;
			}
		}

		public override string ToString () => $"{Bytes.Length} bytes: {Convert.ToHexStringLower (Bytes)}";
	}

	public class NSDate : NSObject {
		static readonly DateTime reference = new DateTime (2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		internal NSDate (DateTime value)
		{
			Value = value.ToUniversalTime ();
		}

		internal DateTime Value { get; }

		internal double SecondsSinceReferenceDate => (Value - reference).TotalSeconds;

		public static NSDate Now => new NSDate (DateTime.UtcNow);

		public NSDate AddSeconds (double secs) => new NSDate (Value.AddSeconds (secs));

		public override string ToString () => Value.ToString ("yyyy-MM-dd HH:mm:ss +0000", CultureInfo.InvariantCulture);
	}

	public class NSUrl : NSObject {
		readonly string url;

		NSUrl (string url)
		{
			this.url = url;
		}

		public static NSUrl FromFilename (string path)
		{
			var full = Path.GetFullPath (path);
			if (Directory.Exists (full) && !full.EndsWith ("/", StringComparison.Ordinal))
				full += "/";
			return new NSUrl (new Uri (full).AbsoluteUri);
		}

		public static NSUrl FromString (string s)
		{
			return s != null && Uri.TryCreate (s, UriKind.RelativeOrAbsolute, out _) ? new NSUrl (s) : null;
		}

		internal static NSUrl FromString (string s, NSUrl baseUrl)
		{
			if (baseUrl == null)
				return FromString (s);
			return Uri.TryCreate (new Uri (baseUrl.url), s, out var combined) ? new NSUrl (combined.AbsoluteUri) : null;
		}

		public override string ToString () => url;
	}

	public class NSUuid : NSObject {
		readonly Guid uuid;

		public NSUuid ()
		{
			uuid = Guid.NewGuid ();
		}

		public NSUuid (byte [] bytes)
		{
			uuid = new Guid (bytes, bigEndian: true);
		}

		public string AsString () => uuid.ToString ("D").ToUpperInvariant ();

		public override string ToString () => AsString ();
	}

	public class NSError : NSObject {
		readonly string domain;
		readonly NSDictionary userInfo;

		public NSError (NSString domain, nint code, NSDictionary userInfo)
		{
			this.domain = domain;
			Code = code;
			this.userInfo = userInfo;
		}

		public nint Code { get; }

		/// <summary>
		/// Without NSLocalizedDescription in userInfo this gives only "domain error code", whereas
		/// Foundation puts the same words inside its sentence saying that the operation could not
		/// be completed.
		/// </summary>
		public string LocalizedDescription => (userInfo? ["NSLocalizedDescription"] as NSString) ?? $"{domain} error {Code}";

		/// <summary>
		/// The text here is "domain error code: description (userInfo)", not Foundation's "Error
		/// Domain=... Code=... UserInfo=..." form.
		/// </summary>
		public override string ToString ()
		{
			var rv = $"{domain} error {Code}: {LocalizedDescription}";
			if (userInfo != null && userInfo.Count > 0)
				rv += " (" + string.Join (", ", userInfo.Select (kv => $"{kv.Key} = {kv.Value}")) + ")";
			return rv;
		}
	}

	public class NSBundle : NSObject {
		readonly string path;

		NSBundle (string path)
		{
			this.path = path;
		}

		public static NSBundle FromPath (string path) => Directory.Exists (path) ? new NSBundle (Path.GetFullPath (path)) : null;

		public string BundleIdentifier {
			get {
				var info = Path.Combine (path, "Info.plist");
				if (!File.Exists (info))
					info = Path.Combine (path, "Contents", "Info.plist");
				return NSDictionary.FromFile (info)? ["CFBundleIdentifier"] as NSString;
			}
		}

		public override string ToString () => path;
	}

	sealed class NSNull : NSObject {
		public override string ToString () => "<null>";
	}

	public class NSNotification : NSObject {
	}

	public class NSThread : NSObject {
		static Thread main;

		/// <summary>
		/// The module initializer runs on whichever thread first runs code of this assembly, so
		/// that thread counts as main here; in Foundation the main thread is the process's first
		/// thread.
		/// </summary>
		[ModuleInitializer]
		internal static void RecordMainThread ()
		{
			main = Thread.CurrentThread;
		}

		public static bool IsMain => Thread.CurrentThread == main;
	}
}
