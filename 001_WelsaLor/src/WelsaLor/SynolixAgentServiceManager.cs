using WelsaLor.Logging;
using WelsaLor.Util;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WelsaLor
{
    /// <summary>
    /// Hosts one SynolixAgent instance as a WCF service at the "SynolixAgent" address.
    /// </summary>
    public class SynolixAgentServiceManager : ServiceManagerBase
    {

        private WelsaLorLogger _logger;
        private WelsaLor.Util.ConfigHelper _cfg;

        public SynolixAgentServiceManager(WelsaLorLogger logger, WelsaLor.Util.ConfigHelper cfg)
        {
            _logger = logger;
            _cfg = cfg;
        }

        protected override ServiceHost CreateServiceHost(Uri[] uri_list)
        {
            ISynolixAgent SC = new SynolixAgent(_logger, _cfg);
            // Passing an instance makes WCF host this one object for all calls, so the service
            // must be single-instance and its state is shared.
            return new ServiceHost(SC, uri_list);
        }

        protected override Binding CreateBinding(Type t, BindingType bindingType)
        {
            if (bindingType == BindingType.NetTcp)
            {
                // Net.TCP settings come from the "SynolixAgentBinding" entry in the app config; a
                // missing entry throws when the host is built.
                return new NetTcpBinding("SynolixAgentBinding");
            }
            else
                return base.CreateBinding(t, bindingType);
        }

        protected override string UrlAddress
        {
            get { return "SynolixAgent"; }
        }

        protected override IEnumerable<Type> GetEndpointContracts()
        {
            return new[] { typeof(ISynolixAgent) };
        }


    }
}
