using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WelsaLor
{
    public enum BindingType
    {
        NetTcp,
        BasicHttp
    }

    /// <summary>
    /// Hosts a WCF service at UrlAddress under the base address of the "serviceBaseAddress"
    /// appSetting; its scheme picks the binding (net.tcp or http).
    /// </summary>
    public abstract class ServiceManagerBase
    {
        public const string DefaultBaseAddress = "net.tcp://127.0.0.1:8020/";

        private ServiceHost _host;

        protected abstract ServiceHost CreateServiceHost(Uri[] uri_list);

        protected abstract string UrlAddress { get; }

        protected abstract IEnumerable<Type> GetEndpointContracts();

        protected virtual Binding CreateBinding(Type t, BindingType bindingType)
        {
            if (bindingType == BindingType.NetTcp)
                return new NetTcpBinding();
            return new BasicHttpBinding();
        }

        public ServiceHost Host
        {
            get { return _host; }
        }

        public void Open()
        {
            Uri baseAddress = new Uri(ConfigurationManager.AppSettings["serviceBaseAddress"] ?? DefaultBaseAddress);
            BindingType bindingType = baseAddress.Scheme == Uri.UriSchemeNetTcp ? BindingType.NetTcp : BindingType.BasicHttp;
            _host = CreateServiceHost(new[] { baseAddress });
            foreach (Type t in GetEndpointContracts())
                _host.AddServiceEndpoint(t, CreateBinding(t, bindingType), UrlAddress);
            _host.Open();
        }

        public void Close()
        {
            if (_host == null)
                return;
            try
            {
                _host.Close(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                _host.Abort();
            }
            _host = null;
        }
    }
}
