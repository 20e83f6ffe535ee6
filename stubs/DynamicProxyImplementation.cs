// Stand-in for the maker's DynamicProxyImplementation library: proxies that implement an interface
// at run time, made by System.Reflection.DispatchProxy.
using System.Reflection;

namespace DynamicProxyImplementation
{
    public class DynamicInterfaceImplementor
    {
        public TInterface Implement<TInterface, TProxy>() where TProxy : DispatchProxy
        {
            return DispatchProxy.Create<TInterface, TProxy>();
        }
    }

    /// <summary>
    /// The proxies it makes implement TInterface and are instances of TProxy.
    /// </summary>
    public class DynamicProxyFactory<TProxy> where TProxy : DispatchProxy
    {
        private readonly DynamicInterfaceImplementor implementor;

        public DynamicProxyFactory(DynamicInterfaceImplementor implementor)
        {
            this.implementor = implementor;
        }

        public TInterface CreateDynamicProxy<TInterface>()
        {
            return implementor.Implement<TInterface, TProxy>();
        }
    }
}
