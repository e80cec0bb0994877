// Stand-in for Xamarin.Mac's CoreGraphics (CGSize) and ImageIO namespaces on Linux.
using System.Runtime.InteropServices;

namespace CoreGraphics {
	[StructLayout (LayoutKind.Sequential)]
	public struct CGSize {
		double width;
		double height;

		public override string ToString () => $"{{Width={width}, Height={height}}}";
	}
}

namespace ImageIO {
	static class ImageIONamespace {
	}
}
