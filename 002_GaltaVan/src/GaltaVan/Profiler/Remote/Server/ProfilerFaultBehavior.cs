using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// Sends a ProfilerException that a service operation throws to the client as a
	/// FaultException&lt;ProfilerFault&gt; with the exception's message, instead of the general
	/// fault that hides it.
	/// </summary>
	internal sealed class ProfilerFaultBehavior : IServiceBehavior, IErrorHandler
	{
		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
			{
				ChannelDispatcher dispatcher = dispatcherBase as ChannelDispatcher;
				if (dispatcher != null)
				{
					// Added to every channel dispatcher so that all endpoints of the host convert
					// the exception, not just the first.
					dispatcher.ErrorHandlers.Add(this);
				}
			}
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
		}

		public bool HandleError(Exception error)
		{
			// True marks a ProfilerException as handled, so WCF does not abort the session for it.
			// Other exceptions keep the default handling.
			return error is ProfilerException;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			ProfilerException profilerError = error as ProfilerException;
			// For other exceptions, fault is left untouched and the general fault is sent.
			if (profilerError != null)
			{
				FaultException<ProfilerFault> faultException = new FaultException<ProfilerFault>(new ProfilerFault(profilerError), profilerError.Message);
				MessageFault messageFault = faultException.CreateMessageFault();
				// The fault's Action is used so the client matches the message to its
				// FaultContract(typeof(ProfilerFault)).
				fault = Message.CreateMessage(version, messageFault, faultException.Action);
			}
		}
	}
}
