/*
 * Carries everything one launch needs: target devices, app bundle, arguments, environment, output
 * files, launch switches and TCP tunnels. It also reports the launch's progress. OnLaunched and
 * OnExited raise their event first and then complete LaunchedTask or ExitedTask. The events fire
 * on every call, but each task completes only once. The device and simulator subclasses add their
 * own switches, and SimulatorInstallConfig is a separate settings record for install-only runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Xamarin.Hosting {
	public class LaunchConfig {
		/// <summary>
		/// Asynchronous continuations keep code awaiting these tasks from running inside the caller
		/// of OnLaunched or OnExited.
		/// </summary>
		readonly TaskCompletionSource<bool> launched = new TaskCompletionSource<bool> (TaskCreationOptions.RunContinuationsAsynchronously);
		readonly TaskCompletionSource<bool> exited = new TaskCompletionSource<bool> (TaskCreationOptions.RunContinuationsAsynchronously);

		public IDevice Device { get; set; }
		public IDevice WatchDevice { get; set; }
		public AppBundle AppBundle { get; set; }
		public List<string> Arguments { get; set; } = new List<string> ();
		public Dictionary<string, string> Environment { get; set; } = new Dictionary<string, string> ();
		public string StdoutPath { get; set; }
		public string StderrPath { get; set; }
		public string AssetsPath { get; set; }
		public string WatchNotificationFile { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public bool LaunchForBackgroundFetch { get; set; }
		public bool AttachNativeDebugger { get; set; }
		public bool DisableMemoryLimits { get; set; }
		public bool WaitForNativeDebugger { get; set; }
		public bool WaitForExit { get; set; }
		public List<TcpTunnelSpec> TcpTunnels { get; } = new List<TcpTunnelSpec> ();

		public Task LaunchedTask => launched.Task;
		public Task ExitedTask => exited.Task;

		public event EventHandler<ApplicationLaunchedEventArgs> Launched;
		public event EventHandler<ProcessExitedEventArgs> Exited;

		public void OnLaunched (string bundleId, int pid)
		{
			OnLaunched (this, bundleId, pid);
		}

		/// <summary>
		/// A null sender falls back to this config. Only the pid reaches the event arguments;
		/// bundleId is not passed on.
		/// </summary>
		public void OnLaunched (object sender, string bundleId, int pid)
		{
			Launched?.Invoke (sender ?? this, new ApplicationLaunchedEventArgs (pid));
			launched.TrySetResult (true);
		}

		/// <summary>
		/// Both values default to null when the caller does not know the exit code or signal.
		/// </summary>
		public void OnExited (int? exitCode = null, int? crashingSignal = null)
		{
			Exited?.Invoke (this, new ProcessExitedEventArgs (exitCode, crashingSignal));
			exited.TrySetResult (true);
		}
	}

	public class DeviceLaunchConfig : LaunchConfig {
		public bool WaitForUnlock { get; set; }
	}

	public class SimulatorLaunchConfig : LaunchConfig {
		public bool DontLaunch { get; set; }
		public bool DontInstall { get; set; }
		public bool FixWeakSystemLibraryReferences { get; set; } = true;
	}

	public class SimulatorInstallConfig {
		public AppBundle AppBundle { get; set; }
		public IDevice Device { get; set; }
		public IDevice WatchDevice { get; set; }
		public bool FixWeakSystemLibraryReferences { get; set; } = true;
	}

	public class ApplicationLaunchedEventArgs : EventArgs {
		public ApplicationLaunchedEventArgs (int pid)
		{
			Pid = pid;
		}

		public int Pid { get; }
	}

	public class ProcessExitedEventArgs : EventArgs {
		public ProcessExitedEventArgs (int? exitCode, int? crashingSignal)
		{
			ExitCode = exitCode;
			CrashingSignal = crashingSignal;
		}

		public int? ExitCode { get; }
		public int? CrashingSignal { get; }
	}

	public enum TcpTunnelMode {
		Inbound,
		Outbound,
	}

	public class TcpTunnelSpec {
		/// <summary>
		/// Ports are ushort, so they are limited to 0 through 65535.
		/// </summary>
		public ushort DevicePort { get; set; }
		public ushort MacPort { get; set; }
		public TcpTunnelMode TunnelMode { get; set; }
		/// <summary>
		/// Tunnels bind to the loopback address unless another host is set.
		/// </summary>
		public IPAddress TunnelHost { get; set; } = IPAddress.Loopback;
	}
}
