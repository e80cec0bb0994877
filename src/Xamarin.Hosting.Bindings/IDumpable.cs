/*
 * A single-method contract for dumping an object, given an indent string to use.
 */
using AppKit;
using CoreFoundation;
using ObjCRuntime;
using Foundation;

namespace Xamarin.Hosting.Bindings {
	public interface IDumpable
	{
		void Dump (string indent);
	}
}
