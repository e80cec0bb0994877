// Stand-in for Xamarin.Mac's CoreFoundation (CFString, CFArray, CFUrl, DispatchQueue) on Linux: CF values are the Foundation objects of the handle table (toll-free bridged).
using System;
using System.Linq;

using Foundation;
using ObjCRuntime;

namespace CoreFoundation {
	public static class CFString {
		public static IntPtr CreateNative (string value) => value == null ? IntPtr.Zero : new NSString (value).Handle;

		public static void ReleaseNative (IntPtr handle) => Runtime.GetNSObject (handle)?.Dispose ();

		public static string FromHandle (IntPtr handle) => Runtime.GetNSObject<NSString> (handle);
	}

	public static class CFArray {
		public static T [] ArrayFromHandle<T> (IntPtr handle) where T : class, INativeObject
		{
			return Runtime.GetNSObject<NSArray> (handle)?.items.Select (v => v as T).ToArray ();
		}

		public static string [] StringArrayFromHandle (IntPtr handle)
		{
			return Runtime.GetNSObject<NSArray> (handle)?.items.Select (v => (string) (NSString) v).ToArray ();
		}
	}

	public class CFUrl : INativeObject, IDisposable {
		readonly NSUrl url;

		CFUrl (NSUrl url)
		{
			this.url = url;
		}

		public static CFUrl FromUrlString (string url, CFUrl baseurl)
		{
			var rv = NSUrl.FromString (url, baseurl?.url);
			return rv == null ? null : new CFUrl (rv);
		}

		public IntPtr Handle => url.Handle;

		public void Dispose () => url.Dispose ();

		public override string ToString () => url.ToString ();
	}

	public class DispatchQueue : INativeObject {
		/// <summary>
		/// owns is ignored here; Xamarin.Mac retains a queue it does not own and releases its
		/// reference on disposal.
		/// </summary>
		internal DispatchQueue (IntPtr handle, bool owns)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }
	}
}
