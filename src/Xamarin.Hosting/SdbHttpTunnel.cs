/*
 * Relays a debugger connection between the IDE's local TCP port and HTTP requests on a randomly
 * chosen port. Start binds the listener and queues the accept loop, which takes requests one at a
 * time. A download request opens the IDE socket, registers a Connection under "pid:id" and streams
 * IDE bytes back as its response body. Later upload requests with the same pid and id post chunks
 * that are written to that socket in upload-id order. Each transfer runs on a thread-pool work
 * item.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	public class SdbHttpTunnel {
		public readonly int IdePort; // The port where the IDE is listening
		public int TunnelPort { get; private set; } // The port where the IDE connects via http.
		HttpListener listener;

		/// <summary>
		/// Keyed by "pid:id"; entries are added and looked up only on the accept-loop thread.
		/// </summary>
		Dictionary<string, Connection> connections = new Dictionary<string, Connection> ();
		public int Pid { get; set; }

		/// <summary>
		/// LastUploadID is the last upload id written to the socket. It starts at 0, so the first
		/// expected id is 1.
		/// </summary>
		class Connection {
			public string PID;
			public string ID;
			public Socket Socket;
			public HttpListenerContext DownloadContext;
			public int LastUploadID;
			public Dictionary<int, UploadData> Uploads = new Dictionary<int, UploadData> ();
			public void WriteLog (string format, params object [] args)
			{
				Log (PID, ID, format, args);
			}
		}

		class UploadData {
			public int UploadID;
			public byte [] Data;
		}

		public SdbHttpTunnel (int ide_port)
		{
			this.IdePort = ide_port;
		}

		static void Log (string pid, string id, string format, params object [] args)
		{
			Services.Log (5, "{0} {1}/{2} {3}", DateTime.Now.ToLongTimeString (), pid, id, string.Format (format, args));
		}

		/// <summary>
		/// Picks random ports from 49152 to 65534, since Next excludes its upper bound, until an
		/// HttpListener starts. Each failed attempt closes that listener, and after 100 failures
		/// HostingException 1800 is thrown. The accept loop is queued only after TunnelPort is set.
		/// </summary>
		public void Start ()
		{
			var random = new Random((int)DateTime.Now.Ticks);
			var retries = 100;
			bool done = false;
			do
			{
				if (retries-- <= 0)
					throw new HostingException(1800, MLResources.HE1800);
				listener = new HttpListener();
				var port = random.Next(49152, 65535);
				try
				{
					listener.Prefixes.Add($"http://*:{port}/");
					listener.Start();
					TunnelPort = port;
					done = true;
				}
				catch (Exception ex)
				{
					listener.Close ();
					Services.Log("Failed to create http tunnel listener: {0} using port {1}. Will attempt again with a different port.", ex.Message, port);
				}
			} while (!done);

			Services.Log(5, "Listening on {0}...", TunnelPort);

			ThreadPool.QueueUserWorkItem(Start);
		}

		/// <summary>
		/// Builds a log preview of at most 50 bytes from offset, first as hex and then as
		/// characters, with zero bytes shown as [NULL]; an r of 0 gives an empty string.
		/// </summary>
		private static string ToS(byte[] buffer, int offset, int r)
		{
			var sb = new StringBuilder();
			for(var i = 0; i < Math.Min(50,r); i++)
				sb.Append($"0x{buffer[i + offset]:X} ");
			for(var i = 0; i < Math.Min(50, r); i++) {
				if (buffer[i + offset] == 0) {
					sb.Append ("[NULL]");
				} else {
					sb.Append((char)buffer[i + offset]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Each failed check answers 400 (or 503) and the loop moves on to the next request, while
		/// the transfers themselves run on the thread pool.
		/// </summary>
		void Start (object dummy)
		{
			var downloadStarted = false;

			while (listener.IsListening) {
				var context = listener.GetContext ();
				var request = context.Request;
				var response = context.Response;
				var url = request.Url.ToString ();

				// parse the query
				var d = new Dictionary<string, string> ();
				// Pairs without "=" or with an empty name are skipped, a repeated name keeps its
				// last value, and values are not URL-decoded.
				foreach (string c in request.Url.Query.TrimStart ('?').Split (new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
					int index = c.IndexOf ('=');
					if (index <= 0)
						continue;
					d [c.Substring (0, index)] = c.Substring (index + 1);
				}

				// The leading slash and the query are excluded, so "/download?id=1&pid=5" yields
				// "download".
				var path = request.Url.GetComponents (UriComponents.Path, UriFormat.UriEscaped); // no query

				string id = null;
				string pidstr = null;
				var uniqueRequest = false;
				if (!d.TryGetValue ("id", out id) || !d.TryGetValue ("pid", out pidstr)) {
					ErrorHelper.Warning (1801, MLResources.ML1801, url);
					response.StatusCode = 400;
					response.Close ();
					continue;
				}

				if (this.Pid.ToString () != pidstr) {
					ErrorHelper.Warning (1802, MLResources.ML1802, url, Pid);
					response.StatusCode = 400;
					response.StatusDescription = "Invalid pid";
					response.Close ();
					continue;
				}

				if (d.TryGetValue("uniqueRequest", out var uniqueRequestString))
					uniqueRequest = uniqueRequestString == "1";

				Log (pidstr, id, "Got context: {0}", url);

				switch (path) {
				case "download":
					var download = new
					{
						connection = new Connection
						{
							DownloadContext = context,
							ID = id,
							PID = pidstr,
						},
						ctx = context
					};

					// downloadStarted is set by any earlier accepted download, so uniqueRequest=1
					// is refused once a download has been accepted on this tunnel.
					if (uniqueRequest && downloadStarted)
					{
						Log(pidstr, id, "Unique request already completed.");
						response.StatusCode = 400;
						response.StatusDescription = "Unique request already completed.";
						response.Close();
						continue;
					}
					downloadStarted = true;
					download.connection.Socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					try {
						// Connect and Add share the try block, so an id already registered for
						// this pid makes Add throw, and the request gets 503 with its socket
						// closed.
						download.connection.Socket.Connect (IPAddress.Loopback, IdePort);
						connections.Add (download.connection.PID + ":" + download.connection.ID, download.connection);
						download.connection.WriteLog ("Connected to {0}", IdePort);
					} catch (Exception ex) {
						download.connection.Socket.Close ();
						download.connection.WriteLog ("Could not connect to {0}: {1}", IdePort, ex.Message);
						download.ctx.Response.StatusCode = 503;
						download.ctx.Response.StatusDescription = "Failed to connect to IDE";
						download.ctx.Response.Close ();
						continue;
					}

					download.ctx.Response.ContentType = "audio/basic";
					// Copies IDE bytes into the response body 10240 bytes at a time, flushing each
					// chunk, until Receive returns 0 when the IDE closes its side. The finally
					// block closes the socket however the copy ends.
					ThreadPool.QueueUserWorkItem((v) => {
						try {
							byte[] buffer = new byte[10240];
							int r;
							do {
								r = download.connection.Socket.Receive (buffer);
								download.connection.WriteLog("Received {0} bytes: {1}", r, ToS(buffer, 0, r));
								if (r > 0) {
									download.ctx.Response.OutputStream.Write (buffer, 0, r);
									download.ctx.Response.OutputStream.Flush ();
									download.connection.WriteLog("Wrote it all");
								}
							} while (r > 0);

							download.connection.WriteLog("Receiving done");
							
							download.ctx.Response.OutputStream.Close ();
							download.ctx.Response.Close ();
						} catch (Exception ex) {
							ErrorHelper.Warning (1803, ex, MLResources.ML1803, ex.Message);
						} finally {
							download.connection.Socket.Close ();
						}
					});
					break;
				case "upload":
					Connection uploadConnection;
					int uploadid;

					// An upload needs an earlier download with the same pid and id, because that
					// request created the socket it writes to.
					if (!connections.TryGetValue (pidstr + ":" + id, out uploadConnection)) {
						Log (pidstr, id, "No connection found");
						response.StatusCode = 400;
						response.StatusDescription = "Invalid ID";
						response.Close ();
						continue;
					}

					string uploadidstr;
					if (!d.TryGetValue ("upload-id", out uploadidstr)) {
						uploadConnection.WriteLog ("No upload id");
						response.StatusCode = 400;
						response.StatusDescription = "No upload id";
						response.Close ();
						continue;
					}

					if (!int.TryParse (uploadidstr, out uploadid)) {
						response.StatusCode = 400;
						response.StatusDescription = "Invalid upload id";
						response.Close ();
						continue;
					}

					uploadConnection.WriteLog ("Processing upload id {0} with content length {1}", uploadid, request.ContentLength64);

					ThreadPool.QueueUserWorkItem((v) =>
					{
						try
						{
							// The body is read into a buffer of exactly ContentLength64 bytes; a
							// Read that returns 0 ends the loop early.
							var uploaddata = new UploadData { Data = new byte[(int)request.ContentLength64] };
							var offset = 0;
							int r;
							do
							{
								uploadConnection.WriteLog("Reading...");
								r = request.InputStream.Read(uploaddata.Data, offset, uploaddata.Data.Length - offset);
								uploadConnection.WriteLog("Read {0}-{1}/{2} bytes: {3}", offset, offset + r, uploaddata.Data.Length, ToS(uploaddata.Data, offset, r));
								if (r == 0)
								{
									uploadConnection.WriteLog("Failed to read anything, breaking loop.");
									break;
								}
								offset += r;
							} while (offset < request.ContentLength64);

							request.InputStream.Close();
							// The client is answered as soon as its body has been read, before
							// anything is forwarded.
							response.Close();

							uploadConnection.WriteLog("Reading done.");

							uploaddata.UploadID = uploadid;
							// The lock serializes the upload workers of one connection over
							// Uploads, LastUploadID and the socket. Uploads that arrive out of
							// order wait: with LastUploadID at 0, upload 2 is only stored, and
							// when 1 arrives, 1 and then 2 are sent and LastUploadID becomes 2.
							// Sent entries stay in Uploads, so a repeated upload id makes Add
							// throw and that request is aborted.
							lock (uploadConnection)
							{
								uploadConnection.Uploads.Add(uploaddata.UploadID, uploaddata);
								if (!uploadConnection.Uploads.ContainsKey(uploadConnection.LastUploadID + 1))
								{
									uploadConnection.WriteLog("Could not send data for upload id {0} because we're still waiting for upload id {1}", uploaddata.UploadID, uploadConnection.LastUploadID + 1);
									Services.Log (5, id + " Could not send data for upload id {0} because we're still waiting for upload id {1}", uploaddata.UploadID, uploadConnection.LastUploadID + 1);
								}
								while (uploadConnection.Uploads.TryGetValue(uploadConnection.LastUploadID + 1, out uploaddata))
								{
									offset = 0;
									do
									{
										// Send may write only part of the chunk, so the loop
										// continues from offset until the whole chunk is written.
										var sent = uploadConnection.Socket.Send(uploaddata.Data, offset, uploaddata.Data.Length - offset, SocketFlags.None);
										uploadConnection.WriteLog("Sent {0}-{1}/{2} bytes to socket from upload id {3}", offset, offset + sent, uploaddata.Data.Length, uploaddata.UploadID);
										if (sent == 0)
										{
											uploadConnection.WriteLog("Failed to send anything, breaking loop");
											break;
										}
										offset += sent;
									} while (offset < uploaddata.Data.Length);
									uploadConnection.LastUploadID++;
								}
							}
						}
						catch (Exception ex)
						{
							// Abort drops the connection without sending a reply.
							response.Abort ();
							ErrorHelper.Warning (1804, ex, MLResources.ML1804, ex.Message);
						}
					});
					break;
				default:
					ErrorHelper.Warning (1805, MLResources.ML1805, path);
					response.StatusCode = 400;
					response.StatusDescription = "Invalid action";
					response.Close ();
					break;
				}
			}
		}
	}
}
