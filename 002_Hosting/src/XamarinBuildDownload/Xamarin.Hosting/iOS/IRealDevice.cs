using System;
using System.Threading.Tasks;

namespace Xamarin.Hosting {
	public interface IRealDevice : IDevice {
		bool SupportsDeviceCtl { get; }
		bool IsIOS { get; }

		Version GetProductVersion ();
		Task CreateTcpTunnel (LaunchConfig config);
	}
}
