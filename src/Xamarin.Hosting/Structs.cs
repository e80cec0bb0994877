using System;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;
using CoreFoundation;
namespace Xamarin.Hosting {
	/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationCallbackInfo.xml" path="Documentation/Type[@FullName='Xamarin.Hosting.AMDeviceNotificationCallbackInfo']/*" />
	[StructLayout (LayoutKind.Sequential)]
	public struct AMDeviceNotificationCallbackInfo {
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationCallbackInfo.xml" path="Documentation/Type[@FullName='Xamarin.Hosting.AMDeviceNotificationCallbackInfo']/Fields[@Name=&quot;am_device&quot;]/*" />
		public IntPtr am_device;
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationCallbackInfo.xml" path="Documentation/Type[@FullName='Xamarin.Hosting.AMDeviceNotificationCallbackInfo']/Fields[@Name=&quot;message&quot;]/*" />
		public AMDeviceNotificationMessage message;
	}
}
