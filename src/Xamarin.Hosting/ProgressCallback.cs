/*
 * Delegate taking its dict and context arguments as raw nint values.
 */
using System;
using Xamarin.MacDev;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Xamarin.Hosting;

namespace Xamarin.Hosting {
	public delegate void ProgressCallback (nint dict, nint context);
}
