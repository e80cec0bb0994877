// Stand-in for Xamarin.Mac's Foundation NSObject (handles, dispose) and the binding attributes on Linux.
using System;
using System.Runtime.InteropServices;

using ObjCRuntime;

namespace Foundation {
	public sealed class NSObjectFlag {
		public static readonly NSObjectFlag Empty = null;

		NSObjectFlag ()
		{
		}
	}

	public class NSObject : INativeObject, IDisposable {
		IntPtr handle;
		IntPtr super;
		bool allocated;
		bool lazy = true;

		/// <summary>
		/// This constructor makes no native object, unlike Xamarin.Mac, whose parameterless
		/// NSObject constructor allocates and initializes one at once.
		/// </summary>
		public NSObject ()
		{
		}

		protected NSObject (NSObjectFlag x)
		{
		}

		protected NSObject (IntPtr handle)
		{
			lazy = false;
			if (handle != IntPtr.Zero)
				this.handle = Runtime.Register (this, handle);
		}

		// The handle is made and registered when it is first asked for, and stays registered until Dispose.
		public IntPtr Handle {
			get {
				lock (this) {
					if (handle == IntPtr.Zero && lazy) {
						handle = Runtime.Register (this);
						allocated = true;
					}
					return handle;
				}
			}
		}

		// objc_super: the receiver and the class to start looking from.
		public IntPtr SuperHandle {
			get {
				lock (this) {
					if (super == IntPtr.Zero)
						super = Marshal.AllocHGlobal (2 * IntPtr.Size);
					Marshal.WriteIntPtr (super, 0, Handle);
					Marshal.WriteIntPtr (super, IntPtr.Size, ClassHandle);
					return super;
				}
			}
		}

		public bool IsDirectBinding { get; protected set; }

		public virtual IntPtr ClassHandle => Class.GetHandle (GetType ());

		protected void InitializeHandle (IntPtr handle, string initSelector)
		{
			if (handle == IntPtr.Zero)
				throw new Exception ($"{GetType ().FullName}: '{initSelector}' gave no object.");
			lock (this) {
				Release ();
				lazy = false;
				this.handle = Runtime.Register (this, handle);
			}
		}

		void Release ()
		{
			if (handle != IntPtr.Zero)
				Runtime.Unregister (this, handle, allocated);
			handle = IntPtr.Zero;
			allocated = false;
		}

		/// <summary>
		/// Dispose here is not virtual and has no Dispose(bool) overload for subclasses to
		/// override, unlike Xamarin.Mac's NSObject.
		/// </summary>
		public void Dispose ()
		{
			lock (this) {
				Release ();
				if (super != IntPtr.Zero)
					Marshal.FreeHGlobal (super);
				super = IntPtr.Zero;
				lazy = false;
			}
		}

		public override string ToString ()
		{
			return $"<{GetType ().Name}: 0x{Handle:x}>";
		}

		internal virtual string Describe (int level)
		{
			return ToString ();
		}
	}

	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface)]
	public sealed class RegisterAttribute : Attribute {
		public RegisterAttribute (string name)
		{
			Name = name;
		}

		public RegisterAttribute (string name, bool isWrapper)
		{
			Name = name;
			IsWrapper = isWrapper;
		}

		public string Name { get; }
		public bool IsWrapper { get; }
	}

	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute {
		public ExportAttribute (string selector)
		{
			Selector = selector;
		}

		public ExportAttribute (string selector, ArgumentSemantic semantic)
		{
			Selector = selector;
			ArgumentSemantic = semantic;
		}

		public string Selector { get; }
		public ArgumentSemantic ArgumentSemantic { get; }
		public bool IsVariadic { get; set; }
	}

	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface)]
	public sealed class ModelAttribute : Attribute {
	}

	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface)]
	public sealed class ProtocolAttribute : Attribute {
		public string Name { get; set; }
		public Type WrapperType { get; set; }
	}

	[AttributeUsage (AttributeTargets.Interface, AllowMultiple = true)]
	public sealed class ProtocolMemberAttribute : Attribute {
		public bool IsRequired { get; set; }
		public bool IsProperty { get; set; }
		public bool IsStatic { get; set; }
		public string Name { get; set; }
		public string Selector { get; set; }
		public Type [] ParameterType { get; set; }
		public bool [] ParameterByRef { get; set; }
	}
}
