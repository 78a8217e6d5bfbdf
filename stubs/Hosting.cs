/*
 * Stand-in for the Matrix42 platform's dependency container and service locators (the platform
 * itself is not here). The container builds a type through its public constructor with the most
 * parameters, resolving each argument from itself, keeps registered singletons, and registers the
 * platform services that the extension resolves. The host starts it through PlatformHost.Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrix42.Auth.Contracts.Cache;
using Matrix42.Auth.STS.Cache;
using Matrix42.Logging.Contracts;
using Matrix42.Persistence.Contracts;
using Matrix42.ServiceConnection.Contracts;

namespace Matrix42.Hosting.Contracts
{
    public interface IDependencyContainer
    {
        void RegisterSingletonType<TInterface, TImplementation>(bool replaceExisting) where TImplementation : TInterface;
    }

    public interface IDependencyResolver
    {
        T Get<T>();
    }
}

namespace Matrix42.Hosting.Contracts.DependencyResolver
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }

        public static void SetLocator(IServiceLocator locator)
        {
            Current = locator;
        }
    }
}

namespace Matrix42.Hosting
{
    using Matrix42.Hosting.Contracts;
    using Matrix42.Hosting.Contracts.DependencyResolver;

    public class DependencyContainer : IDependencyContainer, IDependencyResolver, IServiceLocator
    {
        private readonly object gate = new object();
        private readonly Dictionary<Type, Type> singletonTypes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, Type> transientTypes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();

        public DependencyContainer()
        {
            singletons[typeof(IDependencyContainer)] = this;
            singletons[typeof(IDependencyResolver)] = this;
            singletons[typeof(IServiceLocator)] = this;
            var log = LogFactory.GetLog(typeof(DependencyContainer));
            singletons[typeof(ILog)] = log;
            singletons[typeof(Matrix42.Common.ILog)] = log;
            singletonTypes[typeof(IAuthorizationCache)] = typeof(AuthorizationCache);
            singletonTypes[typeof(IExternalAuthService)] = typeof(ExternalAuthService);
            transientTypes[typeof(IUnpersonalizedSecurityContext)] = typeof(UnpersonalizedSecurityContext);
        }

        public void RegisterSingletonType<TInterface, TImplementation>(bool replaceExisting) where TImplementation : TInterface
        {
            lock (gate)
            {
                if (!replaceExisting && singletonTypes.ContainsKey(typeof(TInterface)))
                    return;
                singletonTypes[typeof(TInterface)] = typeof(TImplementation);
                singletons.Remove(typeof(TInterface));
            }
        }

        public T Get<T>() => (T)Resolve(typeof(T));

        public T GetInstance<T>() => Get<T>();

        public object Resolve(Type type)
        {
            Type implementation;
            lock (gate)
            {
                if (singletons.TryGetValue(type, out var instance))
                    return instance;
                if (singletonTypes.TryGetValue(type, out implementation))
                {
                    instance = Construct(implementation);
                    singletons[type] = instance;
                    return instance;
                }
            }
            if (transientTypes.TryGetValue(type, out implementation))
                return Construct(implementation);
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException("No registration for " + type.FullName);
            return Construct(type);
        }

        private object Construct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException("No public constructor on " + type.FullName);
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    public static class PlatformHost
    {
        /// <summary>Loads the platform data that the setting PlatformDataFile names (relative to the application's folder).</summary>
        public static void LoadData()
        {
            update4u.SPS.DataLayer.SPSDataEngine.Instance().Load(System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, System.Configuration.ConfigurationManager.AppSettings["PlatformDataFile"]));
        }

        /// <summary>Loads the platform data, creates the container and sets both service locators to it.</summary>
        public static DependencyContainer Start()
        {
            LoadData();
            var container = new DependencyContainer();
            ServiceLocator.SetLocator(container);
            Microsoft.Practices.ServiceLocation.ServiceLocator.SetLocatorProvider(() => new CommonServiceLocatorAdapter(container));
            return container;
        }
    }

    /// <summary>Hands the container to code that uses Microsoft.Practices.ServiceLocation.</summary>
    public class CommonServiceLocatorAdapter : Microsoft.Practices.ServiceLocation.ServiceLocatorImplBase
    {
        private readonly DependencyContainer container;

        public CommonServiceLocatorAdapter(DependencyContainer container)
        {
            this.container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key) => container.Resolve(serviceType);

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            yield return container.Resolve(serviceType);
        }
    }
}
