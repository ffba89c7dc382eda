/*
 * A WCF service behavior that replaces each operation's invoker with a wrapper, which runs the
 * call on a given SynchronizationContext through Send while the WCF thread waits.
 * ApplyDispatchBehavior runs while the host opens. It walks every channel dispatcher, endpoint and
 * operation and wraps the invoker found there, and the wrapper keeps that invoker to do the real
 * work.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace MelriVik.NAV
{
    /// <summary>
    /// Runs a service's calls through the synchronization context it was opened in (the window's
    /// thread), as WCF does for services that use the synchronization context. Mono's WCF runs
    /// every call on a worker thread, where the window's controls cannot be drawn.
    /// </summary>
    public class SynchronizationContextBehavior : IServiceBehavior
    {
        private readonly SynchronizationContext m_context;

        public SynchronizationContextBehavior(SynchronizationContext context)
        {
            m_context = context;
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Wrapping whatever invoker is already in place keeps the work of any invoker that an
            // earlier behavior installed.
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        operation.Invoker = new Invoker(operation.Invoker, m_context);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        private class Invoker : IOperationInvoker
        {
            private readonly IOperationInvoker m_invoker;
            private readonly SynchronizationContext m_context;

            public Invoker(IOperationInvoker invoker, SynchronizationContext context)
            {
                m_invoker = invoker;
                m_context = context;
            }

            /// <summary>
            /// Because the wrapper reports itself as synchronous, WCF calls Invoke and not
            /// InvokeBegin or InvokeEnd, so those two can throw.
            /// </summary>
            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs()
            {
                // Allocating the inputs is passed straight to the wrapped invoker, without going
                // through the context.
                return m_invoker.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                // A lambda cannot assign an out parameter, so the result, the outputs and any
                // exception are carried out of the delegate in these locals.
                object result = null;
                object[] results = null;
                Exception error = null;
                // Send returns only after the delegate has run on the context, so the locals are
                // filled by the next line.
                m_context.Send(state =>
                {
                    try { result = m_invoker.Invoke(instance, inputs, out results); }
                    catch (Exception e) { error = e; }
                }, null);
                // The operation's exception is caught inside the delegate and thrown again here,
                // so it reaches WCF on its own thread with its type unchanged, whatever the
                // context does with exceptions.
                if (error != null)
                    throw error;
                outputs = results;
                return result;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
