// Stand-in for the maker's WcfLib library: net.tcp addresses, WCF clients, their exception and
// dynamic proxy base, and a port check.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Runtime.ExceptionServices;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace WcfLib
{
    public static class WcfCommon
    {
        public static Uri FormUri(string hostName, int port, Type contract)
        {
            return new Uri(string.Format("net.tcp://{0}:{1}/{2}", hostName, port, contract.Name));
        }

        /// <summary>
        /// Unless keepLocalNames, localhost, this machine's name and its own IP addresses become
        /// 127.0.0.1; other addresses stay as they are.
        /// </summary>
        public static string NormaliseConfigAddress(string address, bool keepLocalNames)
        {
            if (keepLocalNames) return address;
            bool local = string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(address, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                         Dns.GetHostAddresses(Dns.GetHostName()).Any(ip => ip.ToString() == address);
            return local ? IPAddress.Loopback.ToString() : address;
        }
    }

    public enum WcfChannelState
    {
        Closed,
        Opening,
        Open,
        Closing,
        Faulted
    }

    public interface IWcfClient<out TDirectInterface> : IDisposable
    {
        TDirectInterface ServerProxy { get; }

        WcfChannelState GetChannelState();

        event EventHandler ChannelRecreated;

        event EventHandler<Exception> WcfClientExceptionThrown;
    }

    /// <summary>
    /// Makes its channel on first use, and again when the last one faulted or closed, over
    /// NetTcpBinding(SecurityMode.None) to WcfCommon.FormUri(HostName, ServerPort, TDirectInterface).
    /// </summary>
    public class WcfClient<TDirectInterface> : IWcfClient<TDirectInterface> where TDirectInterface : class
    {
        private readonly object channelLock = new object();

        public WcfClient(string hostName, int serverPort)
        {
            HostName = hostName;
            ServerPort = serverPort;
            SendTimeout = 60000;
        }

        public string HostName { get; private set; }

        public int ServerPort { get; private set; }

        /// <summary>
        /// In milliseconds; used by the next channel made.
        /// </summary>
        public int SendTimeout { get; set; }

        protected TDirectInterface ServerProxyInstance { get; set; }

        protected object WcfChannel { get; set; }

        public TDirectInterface ServerProxy
        {
            get
            {
                lock (channelLock)
                {
                    var channel = WcfChannel as ICommunicationObject;
                    if (channel == null || channel.State == CommunicationState.Faulted ||
                        channel.State == CommunicationState.Closed)
                    {
                        closeChannel();
                        var binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromMilliseconds(SendTimeout) };
                        CreateServerProxy(binding, new EndpointAddress(WcfCommon.FormUri(HostName, ServerPort, typeof(TDirectInterface))));
                        if (channel != null && ChannelRecreated != null)
                            ChannelRecreated(this, EventArgs.Empty);
                    }
                    return ServerProxyInstance;
                }
            }
        }

        public event EventHandler ChannelRecreated;

        public event EventHandler<Exception> WcfClientExceptionThrown;

        protected virtual void CreateServerProxy(Binding binding, EndpointAddress endPoint)
        {
            var proxy = DispatchProxy.Create<TDirectInterface, ChannelProxy>();
            var channelProxy = (ChannelProxy)(object)proxy;
            channelProxy.Channel = new ChannelFactory<TDirectInterface>(binding, endPoint).CreateChannel();
            channelProxy.Client = this;
            ServerProxyInstance = proxy;
            WcfChannel = channelProxy.Channel;
        }

        public WcfChannelState GetChannelState()
        {
            var channel = WcfChannel as ICommunicationObject;
            if (channel == null) return WcfChannelState.Closed;
            switch (channel.State)
            {
                case CommunicationState.Opening: return WcfChannelState.Opening;
                case CommunicationState.Opened: return WcfChannelState.Open;
                case CommunicationState.Closing: return WcfChannelState.Closing;
                case CommunicationState.Faulted: return WcfChannelState.Faulted;
                default: return WcfChannelState.Closed;
            }
        }

        public void Dispose()
        {
            lock (channelLock)
                closeChannel();
        }

        private void closeChannel()
        {
            var channel = WcfChannel as ICommunicationObject;
            WcfChannel = null;
            ServerProxyInstance = null;
            if (channel == null) return;
            try
            {
                if (channel.State == CommunicationState.Opened)
                    channel.Close();
                else
                    channel.Abort();
            }
            catch (Exception)
            {
                channel.Abort();
            }
        }

        /// <summary>
        /// Passes each call to the channel. When the call fails other than with a fault from the
        /// service, it aborts the channel, so ServerProxy makes a new one, and reports the exception
        /// through WcfClientExceptionThrown before throwing it on.
        /// </summary>
        public class ChannelProxy : TypedDynamicProxy
        {
            internal TDirectInterface Channel;
            internal WcfClient<TDirectInterface> Client;

            protected override bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result)
            {
                try
                {
                    result = interfaceType.GetMethod(methodName).Invoke(Channel, args);
                    return true;
                }
                catch (TargetInvocationException ex)
                {
                    if (!(ex.InnerException is FaultException))
                        ((ICommunicationObject)Channel).Abort();
                    if (Client.WcfClientExceptionThrown != null)
                        Client.WcfClientExceptionThrown(Client, ex.InnerException);
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }
    }

    public class WcfException : Exception
    {
        public enum ExceptionCause
        {
            NoComponentAvailable,
            CallFailed
        }

        public WcfException(ExceptionCause cause)
            : base("WCF call failed: " + cause)
        {
            Cause = cause;
        }

        public ExceptionCause Cause { get; private set; }
    }

    /// <summary>
    /// Hands every call on an interface that the proxy implements to TryInvokeMember.
    /// </summary>
    public abstract class TypedDynamicProxy : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            object result;
            TryInvokeMember(targetMethod.DeclaringType, targetMethod.Name, args, out result);
            return result;
        }

        protected abstract bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result);
    }

    public static class NetUtil
    {
        /// <summary>
        /// True when a TCP connection to address:port succeeds within timeoutMs.
        /// </summary>
        public static async Task<bool> IsListening(string address, int port, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                var connect = client.ConnectAsync(address, port);
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false) != connect)
                    return false;
                try
                {
                    await connect.ConfigureAwait(false);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
