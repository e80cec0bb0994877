/*
 * Asks the device's os_trace_relay service for its process list and turns the reply into (pid,
 * name) pairs sorted by pid. GetApplicationListXml writes these pairs as a plist XML document, and
 * GetApplicationList serializes that document into a rewound stream. FindProcesses matches the
 * names against an executable.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using Foundation;

namespace Xamarin.Hosting {
	// The processes running on the device, from com.apple.os_trace_relay's request { Request = PidList }. The reply is
	// one byte for the order of the 4-byte length that follows (1: big-endian, 2: little-endian), the length and a plist
	// { Status = RequestSuccessful, Payload = { "<pid>" = { ProcessName = … } } }.
	public static class AppListService {
		public static Stream GetApplicationList (RealDevice device)
		{
			var rv = new MemoryStream ();
			// The stream is rewound so that callers read from the start.
			GetApplicationListXml (device).Save (rv);
			rv.Position = 0;
			return rv;
		}

		// A plist: an array of { displayName, executablePath, pid }.
		public static XmlDocument GetApplicationListXml (RealDevice device)
		{
			var doc = new XmlDocument ();
			doc.AppendChild (doc.CreateXmlDeclaration ("1.0", "UTF-8", null));
			var plist = doc.CreateElement ("plist");
			plist.SetAttribute ("version", "1.0");
			var array = plist.AppendChild (doc.CreateElement ("array"));
			doc.AppendChild (plist);
			foreach (var process in GetProcesses (device)) {
				var dict = array.AppendChild (doc.CreateElement ("dict"));
				AddValue (dict, "displayName", "string", process.Name);
				// displayName and executablePath both carry the ProcessName that the device
				// reports.
				AddValue (dict, "executablePath", "string", process.Name);
				AddValue (dict, "pid", "integer", process.Pid.ToString ());
			}
			return doc;
		}

		internal static List<int> FindProcesses (RealDevice device, string executable)
		{
			// This matches either the whole reported name or its last path segment, so "MyApp"
			// matches both "MyApp" and "/x/MyApp.app/MyApp".
			return GetProcesses (device).Where (v => v.Name == executable || Path.GetFileName (v.Name) == executable).Select (v => v.Pid).ToList ();
		}

		static void AddValue (XmlNode dict, string key, string type, string value)
		{
			dict.AppendChild (dict.OwnerDocument.CreateElement ("key")).InnerText = key;
			// A null value is written as an empty element.
			dict.AppendChild (dict.OwnerDocument.CreateElement (type)).InnerText = value ?? string.Empty;
		}

		static List<(int Pid, string Name)> GetProcesses (RealDevice device)
		{
			var service = device.SecureStartService ("com.apple.os_trace_relay");
			using (var request = new NSMutableDictionary ()) {
				request.Add ((NSString) "Request", (NSString) "PidList");
				// The request is sent as an XML plist, and the using disposes the dictionary once
				// it has been sent.
				var rv = MobileDevice.AMDServiceConnectionSendMessage (service, request.Handle, MobileDevice.kCFPropertyListXMLFormat_v1_0);
				if (rv != 0)
					throw new MobileDeviceException (rv, "AMDServiceConnectionSendMessage");
			}
			// The 5-byte header is read first, and fewer bytes means the connection ended.
			var header = MobileDevice.Receive (service, 5);
			if (header.Length < 5)
				throw new IOException ("The device closed the connection of com.apple.os_trace_relay without answering.");
			// A first byte of 1 selects big-endian, and any other value selects little-endian. For
			// example, the header 01 00 00 01 2C means 300 bytes are read next.
			var length = header [0] == 1 ? BinaryPrimitives.ReadInt32BigEndian (header.AsSpan (1)) : BinaryPrimitives.ReadInt32LittleEndian (header.AsSpan (1));
			var reply = ReadPlist (MobileDevice.Receive (service, length));
			// A null reply gives a null status, which fails like any status other than
			// RequestSuccessful.
			var status = reply? ["Status"]?.ToString ();
			if (status != "RequestSuccessful")
				throw new IOException ($"The device answered '{status}' to the request for its processes.");
			var processes = new List<(int Pid, string Name)> ();
			if (reply ["Payload"] is NSDictionary payload) {
				foreach (var kvp in payload)
					processes.Add ((int.Parse (kvp.Key.ToString ()), (kvp.Value as NSDictionary)? ["ProcessName"]?.ToString ()));
			}
			processes.Sort ((a, b) => a.Pid.CompareTo (b.Pid));
			return processes;
		}

		static NSDictionary ReadPlist (byte [] data)
		{
			// NSMutableDictionary.FromFile reads from a path, so the reply bytes are written to a
			// temporary file, which is deleted even when parsing throws.
			var path = Path.GetTempFileName ();
			try {
				File.WriteAllBytes (path, data);
				return NSMutableDictionary.FromFile (path);
			} finally {
				File.Delete (path);
			}
		}
	}
}
