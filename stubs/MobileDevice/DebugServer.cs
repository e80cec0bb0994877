// Stands in for the device's debugserver (gdb-remote, com.apple.debugserver): it launches an installed app's executable
// as a host process (recorded as the device's process, as devicectl records its launches), holds it until the client
// continues, relays its output in O packets and reports its exit (W) or the signal that ended it (X). Detached, the
// output goes to the device's log; when the connection closes without a detach, the process it launched ends. Only the
// device's recorded processes can be attached to and killed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using XcodeTools;

namespace MobileDeviceStandIn {
	// A process that the debugserver launched.
	class Inferior {
		public static readonly Dictionary<int, Inferior> All = new Dictionary<int, Inferior> ();

		readonly DeviceState device;
		readonly string service, name;
		readonly Thread [] readers;
		Action<byte []> output;
		Action<int, int> exited;

		public Process Process { get; }

		// 'service' is the device's service that launched it, which logs its end.
		public Inferior (DeviceState device, Process process, string executable, string service)
		{
			this.device = device;
			this.service = service;
			Process = process;
			name = Path.GetFileName (executable);
			lock (All)
				All [process.Id] = this;
			readers = new [] { Read (process.StandardOutput.BaseStream), Read (process.StandardError.BaseStream) };
			new Thread (Wait) { IsBackground = true }.Start ();
		}

		Thread Read (Stream stream)
		{
			var thread = new Thread (() => {
				var buffer = new byte [4096];
				int read;
				while ((read = stream.Read (buffer)) > 0) {
					lock (this) {
						if (output is not null)
							output (buffer [..read]);
						else
							device.AppendLog (buffer [..read]);
					}
				}
			});
			thread.IsBackground = true;
			thread.Start ();
			return thread;
		}

		// The follower hears of the exit code, or 0 and the signal that ended the process.
		void Wait ()
		{
			Process.WaitForExit ();
			foreach (var reader in readers)
				reader.Join ();
			var code = Process.ExitCode;
			var signal = AppRunner.GetSignal (code);
			device.Log (service, signal != 0 ? $"{name}[{Process.Id}] was terminated by signal {signal}" : $"{name}[{Process.Id}] exited with code {code}");
			lock (this) {
				exited?.Invoke (signal != 0 ? 0 : code, signal);
				Follow (null, null);
			}
			lock (All)
				All.Remove (Process.Id);
		}

		public void Follow (Action<byte []> output, Action<int, int> exited)
		{
			lock (this) {
				this.output = output;
				this.exited = exited;
			}
		}
	}

	class DebugServer {
		const int SIGSTOP = 19;
		const int SIGCONT = 18;

		static readonly List<DebugServer> active = new List<DebugServer> ();

		readonly DeviceState device;
		readonly NetworkStream stream;
		readonly Dictionary<string, string> environment = new Dictionary<string, string> ();
		Inferior inferior;
		int pid, launched;
		string launch_error;
		volatile bool handling, detached;

		public DebugServer (DeviceState device, NetworkStream stream)
		{
			this.device = device;
			this.stream = stream;
		}

		// Every packet the server sends is preceded by the acknowledgement, in one write.
		void Send (string packet)
		{
			var checksum = packet.Sum (c => c) & 0xFF;
			var data = Encoding.ASCII.GetBytes ($"+${packet}#{checksum:x2}");
			try {
				lock (stream)
					stream.Write (data);
			} catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
				// The client went away.
			}
		}

		bool IsBusy => handling || stream.Socket.Available > 0;

		// A real device carries out the requests it received after the client is gone, then the connections close: this
		// one, before the process exits.
		internal static void Drain ()
		{
			var deadline = DateTime.UtcNow.AddSeconds (5);
			while (DateTime.UtcNow < deadline) {
				lock (active) {
					if (!active.Any (v => v.IsBusy))
						break;
				}
				Thread.Sleep (10);
			}
			lock (active)
				active.ForEach (v => v.Close ());
		}

		// Without a detach the process it launched ends with the connection; any other goes on, its output to the device's log.
		void Close ()
		{
			if (!detached && launched != 0)
				Kill (launched);
			inferior?.Follow (null, null);
		}

		string Receive ()
		{
			int c;
			handling = false;
			// Bytes outside a packet, an interrupt byte (0x03) among them, are dropped. A
			// gdb-remote server stops the process on that byte.
			while ((c = stream.ReadByte ()) != '$') {
				if (c == -1)
					return null;
			}
			handling = true;
			var packet = new StringBuilder ();
			while ((c = stream.ReadByte ()) != '#') {
				if (c == -1)
					return null;
				packet.Append ((char) c);
			}
			// The two checksum digits are skipped unchecked, so even a corrupt packet is
			// acknowledged with '+'. A gdb-remote server answers a bad checksum with '-'.
			stream.ReadByte ();
			stream.ReadByte ();
			return packet.ToString ();
		}

		public void Run ()
		{
			lock (active)
				active.Add (this);
			try {
				string packet;
				while ((packet = Receive ()) is not null) {
					string reply;
					try {
						reply = packet.Length == 0 ? string.Empty : Handle (packet);
					} catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) {
						reply = "E01";
					}
					if (reply is not null)
						Send (reply);
					else
						lock (stream)
							stream.WriteByte ((byte) '+');
					if (packet == "k")
						return;
				}
			} finally {
				handling = false;
				lock (active)
					active.Remove (this);
				Close ();
			}
		}

		string Handle (string packet)
		{
			if (packet.StartsWith ("QEnvironmentHexEncoded:", StringComparison.Ordinal)) {
				var variable = Encoding.UTF8.GetString (Convert.FromHexString (packet.Substring (packet.IndexOf (':') + 1))).Split ('=', 2);
				environment [variable [0]] = variable.Length > 1 ? variable [1] : string.Empty;
				return "OK";
			}
			if (packet.StartsWith ('A'))
				return Launch (packet.Substring (1));
			if (packet.StartsWith ("vAttach;", StringComparison.Ordinal))
				return Attach (int.Parse (packet.Substring (8), NumberStyles.HexNumber));
			if (packet.StartsWith ("vKill;", StringComparison.Ordinal))
				return Kill (int.Parse (packet.Substring (6), NumberStyles.HexNumber)) ? "OK" : "E01";
			switch (packet [0]) {
			case 'c':
			case 'C':
				Continue (true);
				return null;
			case 'D':
				detached = true;
				Continue (false);
				return "OK";
			case 'k':
				return Kill (pid) ? "X09" : "E01";
			}
			switch (packet) {
			case "qLaunchSuccess":
				return launch_error ?? "OK";
			case "qProcessInfo":
				return pid == 0 ? "E01" : $"pid:{pid:x};parent-pid:{Environment.ProcessId:x};ptrsize:8;endian:little;";
			}
			return string.Empty;
		}

		// A<length>,<index>,<hex>,…: argv[0] is the installed app bundle. The process waits for the client to continue it.
		string Launch (string arguments)
		{
			var fields = arguments.Split (',');
			var argv = new List<string> ();
			for (var i = 2; i < fields.Length; i += 3)
				argv.Add (Encoding.UTF8.GetString (Convert.FromHexString (fields [i])));
			if (argv.Count == 0)
				return "E01";
			var app = argv [0];
			var executable = DeviceState.IsInside (device.AppsPath, app) ? AppRunner.FindExecutable (app) : null;
			if (device.IsLocked) {
				launch_error = "ELocked";
			} else if (executable is null) {
				launch_error = "EThe app has no executable that can run on this machine";
			} else {
				var process = AppRunner.StartProcess (executable, argv.Skip (1), environment, pipe: true);
				var bundleId = AppRunner.GetBundleIdentifier (app);
				device.AddProcess (process, executable, bundleId);
				device.Log ("debugserver", $"Launched {bundleId} ({Path.GetFileName (executable)}[{process.Id}])");
				inferior = new Inferior (device, process, executable, "debugserver");
				pid = launched = process.Id;
			}
			return "OK";
		}

		// Only a process the device runs (one the stand-ins launched) can be attached to; it stops until continued.
		string Attach (int target)
		{
			if (!device.GetProcesses ().Any (v => (int) v ["processIdentifier"] == target))
				return "E01";
			pid = target;
			lock (Inferior.All)
				Inferior.All.TryGetValue (target, out inferior);
			AppRunner.Signal (target, SIGSTOP);
			return "T11";
		}

		// Continued, the output and the exit of a launched process come to the client (the stop packet: W and the exit code,
		// or X and the signal); detached, the process runs on its own.
		void Continue (bool follow)
		{
			if (inferior is not null) {
				if (follow)
					inferior.Follow (data => Send ("O" + Convert.ToHexStringLower (data)), (code, signal) => Send (signal != 0 ? $"X{signal:x2}" : $"W{code & 0xFF:x2}"));
				else
					inferior.Follow (null, null);
				AppRunner.Resume (inferior.Process);
			}
			if (pid != 0)
				AppRunner.Signal (pid, SIGCONT);
		}

		bool Kill (int target)
		{
			if (target == 0 || !device.GetProcesses ().Any (v => (int) v ["processIdentifier"] == target))
				return false;
			Inferior other;
			lock (Inferior.All)
				Inferior.All.TryGetValue (target, out other);
			other?.Follow (null, null);
			device.Kill (target);
			device.Log ("debugserver", $"Killed the process {target}");
			return true;
		}
	}
}
