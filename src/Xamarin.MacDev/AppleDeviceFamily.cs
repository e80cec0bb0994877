/*
 * Numbers six Apple device families from one, so zero matches no named member.
 */
namespace Xamarin.MacDev
{
	public enum AppleDeviceFamily {
		IPhone = 1,
		IPad = 2,
		TV = 3,
		Watch = 4,
		IPod = 5,
		MacCatalystOptimizedForMac = 6,
	}
}
