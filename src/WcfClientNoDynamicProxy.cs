/*
 * A WcfClient whose server proxy is a plain WCF channel from a ChannelFactory, with no dynamic
 * proxy layer, and whose target URI is logged before the channel is built.
 */
using System.Reflection;
using Solrovia.Diagnostics;
using System.ServiceModel;
using WcfLib;

namespace Solrovia.Server.ActiveActive
{
    public class WcfClientNoDynamicProxy<TDirectInterface> : WcfClient<TDirectInterface> where TDirectInterface : class
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public WcfClientNoDynamicProxy(string hostName, int serverPort)
            : base(hostName, serverPort)
        {
        }

        protected override void CreateServerProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress endPoint)
        {
            log.InfoFormat("Starting WCF client for {0}", WcfCommon.FormUri(this.HostName, this.ServerPort, typeof(TDirectInterface)));
            ChannelFactory<TDirectInterface> channelFactory = new ChannelFactory<TDirectInterface>(binding, endPoint);
            this.ServerProxyInstance = channelFactory.CreateChannel();

            // Channels from ChannelFactory.CreateChannel also implement the WCF client channel
            // interfaces, so one object serves as both the typed proxy and the channel.
            this.WcfChannel = this.ServerProxyInstance;
        }
    }
}
