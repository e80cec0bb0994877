using ObjCRuntime;
using Foundation;
using CoreFoundation;
using CoreGraphics;
using Xamarin.Localization;
#if !MTOUCH_COMPILER
using Xamarin.Utils;
#endif
namespace Xamarin.Hosting {
	public delegate void DeviceNotificationDelegate (ref AMDeviceNotificationCallbackInfo info);
}
