/*
 * Binds the Objective-C SimulatorSessionDelegate protocol, with SimulatorSessionDelegateWrapper as
 * its wrapper type. The ProtocolMember attributes repeat each export's selector and parameter
 * types and mark both members required. Implementers learn of a DTiPhoneSimulatorSession starting
 * or ending through these two selectors.
 */
using System;
using ObjCRuntime;
using Foundation;
using CoreFoundation;
using AppKit;

namespace Xamarin.Hosting.Bindings {
	[Protocol(Name = "SimulatorSessionDelegate", WrapperType = typeof(SimulatorSessionDelegateWrapper))]
	[ProtocolMember(IsRequired = true, IsProperty = false, IsStatic = false, Name = "SessionEnded", Selector = "session:didEndWithError:", ParameterType = new Type [] { typeof(DTiPhoneSimulatorSession), typeof(NSError) }, ParameterByRef = new bool [] { false, false })]
	[ProtocolMember(IsRequired = true, IsProperty = false, IsStatic = false, Name = "SessionStarted", Selector = "session:didStart:withError:", ParameterType = new Type [] { typeof(DTiPhoneSimulatorSession), typeof(bool), typeof(NSError) }, ParameterByRef = new bool [] { false, false, false })]
	public partial interface ISimulatorSessionDelegate : INativeObject, IDisposable {
		[Export("session:didEndWithError:")]
		void SessionEnded(DTiPhoneSimulatorSession session, NSError error);

		// The selector's three parts map in order onto session, started and error.
		[Export("session:didStart:withError:")]
		void SessionStarted(DTiPhoneSimulatorSession session, bool started, NSError error);

	}
}
