/*
 * Hooks a module into the host's configuration, execution and runtime phases. When configuration
 * starts, it imports three extra quantities into a repository opened from the current version and
 * saves them. It then fills in default values on the Sirenes and Nke singleton settings and saves
 * again. During execution it registers a driver service and a client module name. On start it
 * seeds a station into the store, re-initializes default validators from the measure settings for
 * each quantity, and registers data-acquisition tasks whose schedulers are enabled. Runtime
 * initialization registers this module's types and builders with the configurator.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FendaVia.Em2s;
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
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;

namespace FendaVia.Influx.Sirenes
{
    /// <summary>
    /// Represents Sirenes module class.
    /// </summary>
    [ModuleDependency(typeof(InfluxCoreModule))]
    [ExcludeFromCodeCoverage]
    public class SirenesModule : InfluxModule
    {
        /// <inheritdoc cref="InfluxModule.Started(FendaVia.Em2s.Configuration.IConfigurationApplicationModuleStartedContext)" />
        public override void Started(IConfigurationApplicationModuleStartedContext context)
        {
            base.Started(context);

            var modelMetadata = context.GetService<IModelMetadata>();
            var configurationApplication = context.GetService<IConfigurationApplication>();
            var quantitiesProvider = context.GetService<IConfigurationProvider<QuantitiesImport>>();

            // The repository is disposed at the end of this block, so both saves and the settings
            // completion must stay inside it.
            using (var repository = configurationApplication.RepositoriesFactory.CreateConfigurationRepositoryFromCurrentVersion())
            {
                AppendUnitsAndQuantities(repository, modelMetadata, quantitiesProvider);
                // The first save commits the imported quantities before the singleton settings are
                // touched, so the two steps are persisted separately.
                repository.SaveChanges();

                repository.GetSingletonEntity<SirenesSettings>().CompleteDefaultSettings(repository, context.Application);
                repository.GetSingletonEntity<NkeGeneralSettings>().CompleteDefaultSettings(repository, context.Application);
                // This second save persists whatever CompleteDefaultSettings changed on the two
                // singletons.
                repository.SaveChanges();
            }
        }

        /// <inheritdoc cref="InfluxModule.Setup(FendaVia.Em2s.Execution.ExecutionApplicationModuleSetup)" />
        public override void Setup(ExecutionApplicationModuleSetup setup)
        {
            base.Setup(setup);
            setup.RegisterEntityStoreService<INkePopDriver, NkePopDriver>();
            ModuleRegistrationMediator.RegisterClientModuleName("SirenesModule");
        }

        public override void Starting(IExecutionApplicationModuleStartingContext context)
        {
            base.Starting(context);
            var taskRegistrationService = context.GetService<ITaskRegistrationService>();
            // The client station is added to the execution store before the validator and station
            // scans below run.
            ClientSireneStation.AppendClientSirenesStationToStore(context.GetService<IExecutionEntityStore>());
            //Restore measures on timeseries validators if exist
            var settings = context.EntityStore.GetSingleton<SirenesSettings>();
            // Only series with a Quantity are visited. A series without a SirenesDefaultValidator,
            // or with no measure setting for its QuantityId, keeps its validator untouched. If two
            // settings share a QuantityId, the first one in the list is used.
            foreach (var timeSeries in context.EntityStore.GetEntities<ScalarTimeSeries>().Where(t => t.Quantity != null))
            {
                var defaultHandler = timeSeries.Validators.OfType<SirenesDefaultValidator>().FirstOrDefault();
                if (defaultHandler != null)
                {
                    var measureSetting = settings.MeasureSettings.FirstOrDefault(m => m.QuantityId == timeSeries.QuantityId);
                    if (measureSetting != null)
                    {
                        defaultHandler.Initialize(measureSetting);
                    }
                }
            }

            // The Nke task is registered only when at least one Nke station exists and some
            // settings entity has an enabled scheduler. A null InfluxScheduler fails the "== true"
            // check and counts as disabled. Only the first matching settings entity is used, so at
            // most one Nke task is registered, and it runs right after startup.
            if (context.EntityStore.GetEntities<NkeSireneStation>().Any())
            {
                var nkeSettings = context.EntityStore.GetEntities<NkeGeneralSettings>().FirstOrDefault(i =>
                    i.InfluxScheduler?.Enable == true);
                if (nkeSettings != null)
                {
                    taskRegistrationService.RegisterTask(SirenesResources.NkeDataAcquisition, new NkeTask(), new TaskConfiguration(nkeSettings.InfluxScheduler)
                    {
                        RunImmediatelyAfterStartup = true
                    });
                }
            }            
            // This follows the same rule as the Nke block, but stations are found by filtering all
            // store entities by type instead of calling GetEntities.
            if (context.EntityStore.Entities.OfType<IjinusSireneStation>().Any())
            {
                var ijinusSettings = context.EntityStore.GetEntities<IjinusGeneralSettings>().FirstOrDefault(i =>
                    i.InfluxScheduler?.Enable == true);
                if (ijinusSettings != null)
                {
                    taskRegistrationService.RegisterTask(SirenesResources.IjinusDataAcquisition, new IjinusTask(), new TaskConfiguration(ijinusSettings.InfluxScheduler)
                    {
                        RunImmediatelyAfterStartup = true
                    });
                }
            }

        }

        /// <inheritdoc cref="InfluxModule.Started(FendaVia.Em2s.Execution.IExecutionApplicationModuleStartedContext)"/>
        public override void Started(IExecutionApplicationModuleStartedContext context)
        {
            base.Started(context);
            var hierarchyService = context.GetService<IHierarchyService>();
            // After the base start, this module's HierarchyBuilder is attached as an extender of
            // the system hierarchy.
            hierarchyService.RegisterHierarchyExtender(StandardHierarchies.System, new HierarchyBuilder());
        }

        /// <inheritdoc cref="InfluxModule.OnInitialize(FendaVia.Em2s.Runtime.RuntimeInitializationContext)" />
        protected override void OnInitialize(RuntimeInitializationContext context)
        {
            base.OnInitialize(context);
            context.Features.Configurator(options =>
            {
                // Entity types come from scanning this assembly, while the object types below are
                // registered one by one.
                options.RegisterObjectEntitiesFromAssembly(GetType().Assembly);

                options.RegisterObject<SirenesMeasureSetting>();
                options.RegisterObject<MeasureQualification>();
                options.RegisterObject<MeasureQualificationBetweenRule>();
                options.RegisterObject<MeasureQualificationGreaterRule>();
                options.RegisterObject<MeasureQualificationLowerRule>();
                options.RegisterObject<MeasureQualificationRank>();
                options.RegisterObject<SirenesDefaultValidator>();
                options.RegisterObject<NkeGeneralSettingsMeasureMapping>();
                options.RegisterObject<NkeDataSource>();
                options.RegisterObject<SireneMeasureIndicator>();
                options.RegisterObject<IJinusDataSource>();

                // These are the types read as singletons in both Started overloads and in
                // Starting.
                options.RegisterSingletonEntity<SirenesSettings>();
                options.RegisterSingletonEntity<NkeGeneralSettings>();
                options.RegisterSingletonEntity<IjinusGeneralSettings>();

                options.RegisterConfiguratorTreeBuilder<SirenesConfigurationTreeBuilder>();
                options.RegisterConfiguratorFormMetadataBuilder<SirenesConfigurationFormBuilder>();
            });
        }

        private void AppendUnitsAndQuantities(IConfigurationRepository repository, IModelMetadata modelMetadata,
            IConfigurationProvider<QuantitiesImport> quantitiesProvider)
        {
            var quantities = new QuantitiesImport();

            // Each call passes an identifier, a resource-based display name and a unit name.
            quantities.AddQuantity("OxygenSaturation", SirenesResources.OxygenSaturation, "Percent");
            quantities.AddQuantity("Phycocyanin", SirenesResources.Phycocyanin, "MilligrammPerLiter");
            quantities.AddQuantity("Salinity", SirenesResources.Salinity, "MilligrammPerLiter");

            // The single QuantitiesImport is wrapped in a one-item list. The import writes into
            // the given repository without saving, which leaves the save to Started.
            quantitiesProvider.Import(repository, modelMetadata, new List<QuantitiesImport> {quantities});
        }

    }
}
