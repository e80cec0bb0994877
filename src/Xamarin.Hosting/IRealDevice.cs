using System;
using System.Threading.Tasks;

namespace Xamarin.Hosting {
	public interface IRealDevice : IDevice {
		// devicectl works with devices running iOS 17+, and comes with Xcode 15+.
		bool SupportsDeviceCtl => GetProductVersion ().Major >= 17 && XcodeLocator.XcodeVersion.Major >= 15;
		bool IsIOS { get; }

		Version GetProductVersion ();
		/// <summary>
		/// Opens one tunnel for each entry in config.TcpTunnels.
		/// </summary>
		Task CreateTcpTunnel (LaunchConfig config);
	}
}
