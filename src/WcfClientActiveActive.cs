/*
 * Exposes a generated proxy that implements the service interface, so callers use ServerProxy as
 * if it were the service while each call goes through a TypedDynamicProxyClientActiveActive
 * object. The generated object is itself that type, which is why it is cast to set
 * the prioritiser and, optionally, a factory for per-server clients. Channel state is forwarded to
 * the proxy, channel events accept handlers but keep none, and disposing only drops the proxy
 * reference.
 */
using System;
using WcfLib;
using DynamicProxyImplementation;
using Solrovia.Diagnostics;

namespace Solrovia.Server.ActiveActive
{
    public class WcfClientActiveActive<TDirectInterface> : IWcfClient<TDirectInterface>, IDisposable where TDirectInterface : class
    {
        #region Private Fields

        TDirectInterface serverProxyIntercepted;
        /// <summary>
        /// The same object as serverProxyIntercepted, held under its concrete type to reach its
        /// properties.
        /// </summary>
        readonly TypedDynamicProxyClientActiveActive<TDirectInterface> dynamicProxy;

        #endregion

        #region Constructors

        public WcfClientActiveActive(IPrioritiserInternal prioritiser, Func<string, int, IWcfClient<TDirectInterface>> wcfClientCreator)
            : this(prioritiser)
        {
            // The chained constructor has already created the proxy and given it the prioritiser,
            // so only the client creator is added here.
            // The creator takes a host name and port, the same arguments WcfClientNoDynamicProxy's
            // constructor accepts.
            this.dynamicProxy.WcfClientCreator = wcfClientCreator;
        }

        public WcfClientActiveActive(IPrioritiserInternal prioritiser)
        {
            DynamicProxyFactory<TypedDynamicProxyClientActiveActive<TDirectInterface>> factory = new DynamicProxyFactory<TypedDynamicProxyClientActiveActive<TDirectInterface>>(new DynamicInterfaceImplementor());
            this.serverProxyIntercepted = factory.CreateDynamicProxy<TDirectInterface>();

            this.dynamicProxy = (TypedDynamicProxyClientActiveActive<TDirectInterface>)(object)this.serverProxyIntercepted;
            this.dynamicProxy.PrioritiserInternal = prioritiser;
        }

        #endregion

        #region IWcfClient<TDirectInterface> Members

        public TDirectInterface ServerProxy
        {
            get { return this.serverProxyIntercepted; }
        }

        public WcfChannelState GetChannelState()
        {
            return dynamicProxy.GetChannelState();
        }

        /// <summary>
        /// Handlers are neither stored nor invoked, so subscribers get no notifications from this
        /// client.
        /// </summary>
        public event EventHandler ChannelRecreated
        {
            add { }
            remove { }
        }

        public event EventHandler<Exception> WcfClientExceptionThrown
        {
            add { }
            remove { }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After disposal ServerProxy returns null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // free managed resources
            if (disposing)
            {
                // Let's just cleanup the proxy
                this.serverProxyIntercepted = null;
            }
        }
        #endregion
    }
}
