/*
 * Wraps a native socket descriptor as a non-seekable Stream and moves bytes with libc send and
 * recv. Close or Dispose closes the descriptor and sets Handle to -1. After that, later Close
 * calls do nothing, and Read and Write throw ObjectDisposedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Mono.Unix.Native;

namespace Xamarin.Hosting {
	public class IPhoneUsbStream : Stream {
		public int Handle { get; private set; }

		internal IPhoneUsbStream (int handle)
		{
			Handle = handle;
		}

		[DllImport ("libc", SetLastError=true)]
		extern static unsafe int send(int handle, byte *buffer, IntPtr length, int flags);

		[DllImport("libc", SetLastError=true)]
		extern static unsafe int recv(int handle, byte *buffer, IntPtr length, int flags);
		
		[DllImport ("libc")]
		extern static int close (int handle);

		public override void Close ()
		{
			if (Handle != -1){
				close (Handle);
				Handle = -1;
			}
		}

		protected override void Dispose (bool disposing)
		{
			Close ();
			base.Dispose (disposing);
		}
		
		/// <summary>
		/// Returns whatever one recv call delivers, which may be fewer than count bytes; 0 from
		/// recv is passed through as end of stream. A call interrupted by a signal (EINTR) is
		/// retried, and any other error becomes an IOException.
		/// </summary>
		public override unsafe int Read (byte [] buffer, int offset, int count)
		{
			int n;

			if (Handle == -1)
				throw new ObjectDisposedException ("UsbStream");

			while (true){
				fixed (byte *p = buffer){
					n = recv (Handle, p + offset, new IntPtr (count), 0);
				}
				if (n == -1){
					Errno errno = Stdlib.GetLastError ();

					// Retry on EINTR
					if (errno == Errno.EINTR)
						continue;
					throw new IOException ("USB stream error: " + errno);
				}
				return n;
			}
		}
		
		/// <summary>
		/// Loops until all count bytes are sent, because send may accept only part of them. For
		/// example, count 100 with a first send of 60 moves offset on by 60 and sends the remaining
		/// 40. EINTR retries the same range.
		/// </summary>
		public override unsafe void Write (byte [] buffer, int offset, int count)
		{
			while (count > 0){
				int n;
				
				if (Handle == -1)
					throw new ObjectDisposedException ("UsbStream");
				
				fixed (byte *p = buffer){
					n = send (Handle, p + offset, new IntPtr (count), 0);
				}
				if (n == -1){
					Errno errno = Stdlib.GetLastError ();
						
					// Retry on EINTR
					if (errno == Errno.EINTR)
						continue;
					
					throw new IOException ("USB stream error: " + errno);
				}
				count -= n;
				offset += n;
			}
		}
		/// <summary>
		/// No bytes are buffered in managed code, so there is nothing to flush.
		/// </summary>
		public override void Flush ()
		{
		}

		public override long Seek (long offset, SeekOrigin origin)
		{
			throw new NotSupportedException ();
		}

		public override void SetLength (long value)
		{
			throw new NotSupportedException ();
		}

		public override bool CanRead {
			get {
				return true;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return true;
			}
		}

		public override long Length {
			get {
				throw new NotSupportedException ();
			}
		}

		public override long Position {
			get {
				throw new NotSupportedException ();
			}
			set {
				throw new NotSupportedException ();
			}
		}
	}
}
