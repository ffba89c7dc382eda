/*
 * Wraps a WCF ServiceHost for a contract and its implementation. A constructor builds the host
 * from a type or from a ready instance. AddTcp and AddHttp each add an endpoint on localhost, and
 * both share the same size and quota limits. Callers may adjust the host's behaviors through the
 * ServiceHost property, but endpoints and behaviors must be set before Start opens the host; Stop
 * closes it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;

namespace MelriVik.NAV
{
    public class ServiceContainer<TContract, TContractImpl>
    {
        private ServiceHost m_serviceHost;
        private Type m_serviceContractType;

        /// <summary>
        /// This constructor leaves m_serviceContractType null, so a later AddTcp call throws
        /// InvalidOperationException.
        /// </summary>
        public ServiceContainer(Type service)
        {
            m_serviceHost = new ServiceHost(service);
        }

        public ServiceContainer()
        {
            m_serviceContractType = typeof(TContract);
            m_serviceHost = new ServiceHost(typeof(TContractImpl));
        }

        /// <summary>
        /// The given object serves every call, which is why callers set InstanceContextMode.Single
        /// on the behavior before Start.
        /// </summary>
        public ServiceContainer(object obj)
        {
            m_serviceContractType = typeof(TContract);
            m_serviceHost = new ServiceHost(obj);
        }


        public void AddTcp(int port = 8701)
        {
            if (m_serviceContractType == null)
            {
                throw new InvalidOperationException("No service contract provided!");
            }
            NetTcpBinding binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            // 52428800 bytes is 50 × 1024 × 1024, or 50 MB; the string-content quota below uses
            // the same limit.
            binding.MaxReceivedMessageSize = 52428800;
            SetReaderQuotasSettings(binding.ReaderQuotas);

            m_serviceHost.AddServiceEndpoint(m_serviceContractType, binding,
                                                string.Format("net.tcp://localhost:{0}/MelriVik/NAV/POSFunctions/", port));
            
        }

        public void AddHttp(int port = 8700)
        {
            WSHttpBinding binding = new WSHttpBinding();
            binding.Security.Mode = SecurityMode.None;
            binding.MaxReceivedMessageSize = 52428800;
            SetReaderQuotasSettings(binding.ReaderQuotas);

            string address = string.Format("http://localhost:{0}/MelriVik/NAV/POSFunctions/", port);
            m_serviceHost.AddServiceEndpoint(m_serviceContractType, binding, address);

            // Metadata can be fetched with an HTTP GET on the same address as the endpoint.
            ServiceMetadataBehavior metaData = new ServiceMetadataBehavior();
            metaData.HttpGetEnabled = true;
            metaData.HttpGetUrl = new Uri(address);
            m_serviceHost.Description.Behaviors.Add(metaData);
        }

        private void SetReaderQuotasSettings(XmlDictionaryReaderQuotas quotas)
        {
            quotas.MaxDepth = 32;
            quotas.MaxStringContentLength = 52428800;
            quotas.MaxArrayLength = int.MaxValue;
            quotas.MaxBytesPerRead = 4096;
            quotas.MaxNameTableCharCount = 16384;
        }

        public void Start()
        {
            // Mono's WCF leaves UseSynchronizationContext unheeded; the behaviour does what it asks.
            ServiceBehaviorAttribute behavior = m_serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            // Start must run on the thread whose context should receive the calls, such as a
            // form's UI thread; with no current context, nothing is added.
            if (behavior.UseSynchronizationContext && System.Threading.SynchronizationContext.Current != null)
                m_serviceHost.Description.Behaviors.Add(new SynchronizationContextBehavior(System.Threading.SynchronizationContext.Current));
            try
            {
                m_serviceHost.Open();
            }
            catch (CommunicationException)
            {
                // Make sure we release all resources.
                m_serviceHost.Abort();
                // AddressAlreadyInUseException derives from CommunicationException, so a busy port
                // reaches the caller only after the host has been aborted.
                throw;
            }
        }

        public void Stop()
        {
            m_serviceHost.Close();
        }

        /// <summary>
        /// Exposed so callers can change Description.Behaviors before calling Start.
        /// </summary>
        public ServiceHost ServiceHost { get { return m_serviceHost; } }
    }
}
