// Stand-in of the Influx host platform: the host program's part. It loads a module, starts its configuration
// and execution applications over one in-memory configuration and one service container, and runs tasks.
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Configuration.Providers;
using FendaVia.Influx.Configuration.Repository;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Module;
using Lordetro.Em2s.Application.TimeSeries;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace FendaVia.Influx.Host;

public sealed class InfluxHost : IConfigurationApplication, IConfigurationRepositoriesFactory, IConfigurationApplicationModuleStartedContext,
    IExecutionApplicationModuleStartingContext, IExecutionApplicationModuleStartedContext, IComputeDispatcherFactory, IInstantComputeContext, IModelMetadata
{
    public InfluxHost()
    {
        Services.Add(typeof(IModelMetadata), () => this);
        Services.Add(typeof(IConfigurationApplication), () => this);
        Services.Add(typeof(IConfigurationProvider<QuantitiesImport>), () => new QuantitiesProvider());
        Services.Add(typeof(ITaskRegistrationService), () => Tasks);
        Services.Add(typeof(IHierarchyService), () => Hierarchies);
    }

    public ServiceContainer Services { get; } = new();

    public ConfigurationStore Configuration { get; } = new();

    public RuntimeInitializationContext Runtime { get; } = new();

    public ConfigurationTreeService ConfigurationTree { get; } = new();

    public FormMetadataService Forms { get; } = new();

    public TaskRegistrationService Tasks { get; } = new();

    public HierarchyService Hierarchies { get; } = new();

    public IExecutionEntityStore EntityStore { get; private set; }

    public TimeSeriesDependencies Dependencies { get; private set; }

    public IConfigurationRepositoriesFactory RepositoriesFactory => this;

    IConfigurationApplication IConfigurationApplicationModuleStartedContext.Application => this;

    /// <summary>Runs the module's initialisation, then the configurator tree and form builders that it registered.</summary>
    public void Initialize(InfluxModule module)
    {
        module.Initialize(Runtime);
        Runtime.Features.ConfiguratorOptions.TreeBuilders.ForEach(b => b.Configure(ConfigurationTree));
        Runtime.Features.ConfiguratorOptions.FormMetadataBuilders.ForEach(b => b.Configure(Forms));
    }

    public void Setup(InfluxModule module) => module.Setup(new ExecutionApplicationModuleSetup(Services));

    public void StartConfiguration(InfluxModule module) => module.Started((IConfigurationApplicationModuleStartedContext)this);

    public IConfigurationRepository CreateConfigurationRepositoryFromCurrentVersion() => new ConfigurationRepository(Configuration, Services);

    /// <summary>Loads the configuration into the execution store, runs Starting, the entities' dependencies, then Started.</summary>
    public void StartExecution(InfluxModule module)
    {
        EntityStore = new ExecutionEntityStore(Configuration.Entities);
        Services.Add(typeof(IExecutionEntityStore), () => EntityStore);
        module.Starting(this);
        Dependencies = new TimeSeriesDependencies(EntityStore.Entities);
        module.Started((IExecutionApplicationModuleStartedContext)this);
    }

    public void RunTask(RegisteredTask task, CancellationToken cancellationToken = default) =>
        task.Task.Execute(new TaskExecutionContext(this, task.Name, cancellationToken));

    public IComputeDispatcher Create(string name) => new ComputeDispatcher(Dependencies, this);

    public object GetService(Type serviceType) => Services.GetService(serviceType);

    private sealed class TaskExecutionContext(InfluxHost host, string name, CancellationToken cancellationToken) : IInfluxTaskExecutionContext
    {
        public TaskProgress Progress { get; } = new(name);

        public IServiceProvider ServiceProvider => host.Services;

        public IExecutionEntityStore EntityStore => host.EntityStore;

        public IComputeDispatcherFactory ComputeDispatcherFactory => host;

        public CancellationToken CancellationToken => cancellationToken;
    }
}
