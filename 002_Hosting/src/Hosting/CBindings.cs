using ObjCRuntime;
using CoreFoundation;
using Foundation;
namespace Xamarin.Hosting.Bindings {
}
