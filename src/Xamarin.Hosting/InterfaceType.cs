/*
 * Names two connection interfaces, numbered from one so zero matches neither.
 */
namespace Xamarin.Hosting
{
	public enum InterfaceType {
		Usb = 1,
		Wifi = 2,
	}
}
