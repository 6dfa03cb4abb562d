// Stand-in of the Influx host platform: the module base and the contexts that the host hands a module.
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Em2s.Runtime
{
    public class RuntimeFeatures
    {
        public ConfiguratorOptions ConfiguratorOptions { get; } = new();
    }

    public class RuntimeInitializationContext
    {
        public RuntimeFeatures Features { get; } = new();
    }
}

namespace FendaVia.Em2s.Execution
{
    public interface IExecutionApplicationModuleStartingContext : IServiceProvider
    {
        IExecutionEntityStore EntityStore { get; }
    }

    public interface IExecutionApplicationModuleStartedContext : IServiceProvider
    {
    }

    public class ExecutionApplicationModuleSetup(ServiceContainer services)
    {
        /// <summary>Registers a service of the entity store: configuration saves and tasks resolve it alike.</summary>
        public void RegisterEntityStoreService<TService, TImplementation>() where TImplementation : TService, new() =>
            services.Add(typeof(TService), () => new TImplementation());
    }

    /// <summary>The host's one service container; each service is created on first use.</summary>
    public class ServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, Lazy<object>> services = [];

        public void Add(Type type, Func<object> create) => services[type] = new Lazy<object>(create);

        public object GetService(Type serviceType) => services.TryGetValue(serviceType, out Lazy<object> service) ? service.Value : null;
    }
}

namespace FendaVia.Influx.Module
{
    public abstract class InfluxModule
    {
        public void Initialize(RuntimeInitializationContext context) => OnInitialize(context);

        public virtual void Started(IConfigurationApplicationModuleStartedContext context)
        {
        }

        public virtual void Setup(ExecutionApplicationModuleSetup setup)
        {
        }

        public virtual void Starting(IExecutionApplicationModuleStartingContext context)
        {
        }

        public virtual void Started(IExecutionApplicationModuleStartedContext context)
        {
        }

        protected virtual void OnInitialize(RuntimeInitializationContext context)
        {
        }
    }

    public class InfluxCoreModule : InfluxModule
    {
    }
}

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute(Type moduleType) : Attribute
    {
        public Type ModuleType { get; } = moduleType;
    }

    public static class ModuleRegistrationMediator
    {
        public static HashSet<string> ClientModuleNames { get; } = [];

        public static void RegisterClientModuleName(string name) => ClientModuleNames.Add(name);
    }
}
