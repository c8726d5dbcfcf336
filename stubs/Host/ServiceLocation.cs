// Stand-in for the CMS host: a plain service container and the module start-up the host runs
// for its plug-ins. It is not the host; it lets the add-on's own code run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public delegate T ServiceAccessor<out T>();

    public interface IServiceLocator
    {
        T GetInstance<T>();
        object GetInstance(Type serviceType);
        IEnumerable<T> GetAllInstances<T>();
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }
        public static void SetLocator(IServiceLocator locator) { Current = locator; }
    }

    public struct Injected<T>
    {
        public T Service { get { return ServiceLocator.Current.GetInstance<T>(); } }
    }

    public class ServiceLocationHelper
    {
        public ServiceLocationHelper(IServiceLocator locator) { Advanced = locator; }
        public IServiceLocator Advanced { get; private set; }
        public EPiServer.IContentRepository ContentRepository() { return Advanced.GetInstance<EPiServer.IContentRepository>(); }
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(ServiceContainer services) { Services = services; }
        public ServiceContainer Services { get; private set; }
        public event EventHandler ConfigurationComplete;
        internal void Complete() { ConfigurationComplete?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>Registrations per service type; the last one wins for single lookups.</summary>
    public class ServiceContainer : IServiceLocator
    {
        private readonly ConcurrentDictionary<Type, List<Func<object>>> _registrations = new ConcurrentDictionary<Type, List<Func<object>>>();

        public ServiceContainer Add(Type serviceType, Func<object> factory)
        {
            var list = _registrations.GetOrAdd(serviceType, t => new List<Func<object>>());
            lock (list) list.Add(factory);
            return this;
        }

        public ServiceContainer Add(Type serviceType, Type implementation, ServiceInstanceScope scope)
        {
            if (scope == ServiceInstanceScope.Transient) return Add(serviceType, () => Create(implementation));
            var singleton = new Lazy<object>(() => Create(implementation));
            return Add(serviceType, () => singleton.Value);
        }

        public ServiceContainer AddTransient<TService, TImplementation>() where TImplementation : TService
        {
            return Add(typeof(TService), typeof(TImplementation), ServiceInstanceScope.Transient);
        }

        public ServiceContainer AddSingleton<TService, TImplementation>() where TImplementation : TService
        {
            return Add(typeof(TService), typeof(TImplementation), ServiceInstanceScope.Singleton);
        }

        public ServiceContainer AddSingleton<TService>(TService instance)
        {
            return Add(typeof(TService), () => instance);
        }

        public bool Contains(Type serviceType) { return _registrations.ContainsKey(serviceType); }

        public T GetInstance<T>() { return (T)GetInstance(typeof(T)); }

        public object GetInstance(Type serviceType)
        {
            if (_registrations.TryGetValue(serviceType, out var list)) lock (list) return list.Last()();
            if (serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(ServiceAccessor<>))
            {
                var target = serviceType.GetGenericArguments()[0];
                var accessor = Activator.CreateInstance(typeof(Accessor<>).MakeGenericType(target), this);
                return Delegate.CreateDelegate(serviceType, accessor, "Get");
            }
            if (serviceType.IsAbstract || serviceType.IsInterface)
                throw new ActivationException("No service is registered for " + serviceType.FullName);
            return Create(serviceType);
        }

        public IEnumerable<T> GetAllInstances<T>()
        {
            if (!_registrations.TryGetValue(typeof(T), out var list)) return Enumerable.Empty<T>();
            lock (list) return list.Select(f => (T)f()).ToList();
        }

        private object Create(Type type)
        {
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new ActivationException(type.FullName + " has no public constructor");
            return ctor.Invoke(ctor.GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray());
        }

        private class Accessor<T>
        {
            private readonly ServiceContainer _container;
            public Accessor(ServiceContainer container) { _container = container; }
            public T Get() { return _container.GetInstance<T>(); }
        }
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }
}

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : InitializableModuleAttribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies; }
        public Type[] Dependencies { get; private set; }
    }

    public interface IInitializableModule
    {
        void Initialize(Initialization.InitializationEngine context);
        void Uninitialize(Initialization.InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceLocation.ServiceConfigurationContext context);
    }
}

namespace EPiServer.Framework.Initialization
{
    using EPiServer.ServiceLocation;

    /// <summary>The host's own container module; plug-ins depend on it.</summary>
    [InitializableModule]
    public class ServiceContainerInitialization : IInitializableModule
    {
        public void Initialize(InitializationEngine context) { }
        public void Uninitialize(InitializationEngine context) { }
    }

    /// <summary>
    /// Finds the modules and registrations in the host stand-in and in every assembly that
    /// references it, builds the container, and initializes the modules in dependency order.
    /// </summary>
    public class InitializationEngine
    {
        private static readonly object Lock = new object();
        private static InitializationEngine _started;

        public ServiceLocationHelper Locate { get; private set; }
        public static IList<Type> Types { get; private set; }

        public static InitializationEngine Start()
        {
            lock (Lock)
            {
                if (_started == null) { var engine = new InitializationEngine(); engine.Run(); _started = engine; }
                return _started;
            }
        }

        private static IEnumerable<Assembly> Assemblies()
        {
            var host = typeof(InitializationEngine).Assembly;
            var dir = HttpRuntime.AppDomainAppId != null ? HttpRuntime.BinDirectory : AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in System.IO.Directory.GetFiles(dir, "*.dll"))
            {
                try { AssemblyName.GetAssemblyName(file); } catch (BadImageFormatException) { continue; }
                Assembly.Load(AssemblyName.GetAssemblyName(file));
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == host || a.GetReferencedAssemblies().Any(r => r.Name == host.GetName().Name))
                .Distinct();
        }

        private void Run()
        {
            var container = new ServiceContainer();
            Locate = new ServiceLocationHelper(container);
            Types = Assemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract).ToList();
            HostServices.Register(container);
            foreach (var type in Types)
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>(false))
                    container.Add(attribute.ServiceType ?? type, type, attribute.Lifecycle);
            ServiceLocator.SetLocator(container);

            var modules = Types.Where(t => typeof(EPiServer.Framework.IInitializableModule).IsAssignableFrom(t)
                && t.GetCustomAttributes<EPiServer.Framework.InitializableModuleAttribute>(false).Any()).ToList();
            var instances = modules.ToDictionary(t => t, t => (EPiServer.Framework.IInitializableModule)Activator.CreateInstance(t));
            var context = new ServiceConfigurationContext(container);
            // ConfigureContainer runs in discovery order, not dependency order, so a module cannot
            // count on its dependencies having configured the container first, as it can in the
            // host.
            foreach (var module in instances.Values.OfType<EPiServer.Framework.IConfigurableModule>()) module.ConfigureContainer(context);
            context.Complete();
            HostServices.RegisterAttributed(container, Types);

            var done = new HashSet<Type>();
            // Modules are only initialized; nothing here calls Uninitialize, which the host calls
            // in reverse order on shutdown.
            foreach (var type in modules) InitializeWithDependencies(type, instances, done);
        }

        private void InitializeWithDependencies(Type type, IDictionary<Type, EPiServer.Framework.IInitializableModule> instances, ISet<Type> done)
        {
            if (!done.Add(type)) return;
            foreach (var dependency in type.GetCustomAttributes<EPiServer.Framework.ModuleDependencyAttribute>(false).SelectMany(a => a.Dependencies))
                if (instances.ContainsKey(dependency)) InitializeWithDependencies(dependency, instances, done);
            instances[type].Initialize(this);
        }
    }
}
