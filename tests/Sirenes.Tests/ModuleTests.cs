/*
 * Checks what SirenesModule sets up when a host starts. This includes what Initialize registers in
 * the configurator options, the quantities and settings seeded at configuration start, and the
 * tree and form declarations. It also covers station and measure validation, the series created on
 * save, and service and task registration. The geographic hierarchy node and
 * SirenesTopkapiImportService.Update are tested last. Each test starts its own host through
 * TestHost.StartConfiguration, and the tests needing tasks or hierarchy nodes also call
 * StartExecution after saving.
 */
using System.ComponentModel.DataAnnotations;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Sirenes;
using FendaVia.Influx.Sirenes.Configuration;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Configuration.Services;

namespace Sirenes.Tests;

public class ModuleTests
{
    [Fact]
    public void InitializeRegistersTypesSingletonsAndBuilders()
    {
        var (host, _) = TestHost.StartConfiguration();
        var options = host.Runtime.Features.ConfiguratorOptions;

        Assert.Contains(typeof(NkeSireneStation), options.EntityTypes);
        Assert.Contains(typeof(SirenesMeasure), options.EntityTypes);
        Assert.Contains(typeof(SireneMeasureIndicator), options.ObjectTypes);
        // Exactly these three singleton types are registered, in this order.
        Assert.Equal([typeof(SirenesSettings), typeof(NkeGeneralSettings), typeof(IjinusGeneralSettings)], options.SingletonEntityTypes);
        // The module contributes exactly one tree builder and one form metadata builder.
        Assert.IsType<SirenesConfigurationTreeBuilder>(Assert.Single(options.TreeBuilders));
        Assert.IsType<SirenesConfigurationFormBuilder>(Assert.Single(options.FormMetadataBuilders));
    }

    [Fact]
    public void ConfigurationStartImportsQuantitiesAndCompletesSettingsOnce()
    {
        var (host, module) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();

        // Quantities are already present in a fresh repository, seeded when configuration started.
        var salinity = repository.GetEntities<Quantity>().Single(q => q.Mnemonic == "Salinity");
        Assert.Equal(("Salinité", "MilligrammPerLiter"), (salinity.Name, salinity.Unit));
        var ranges = repository.GetSingletonEntity<SirenesSettings>().MeasureSettings.ToDictionary(s => s.Quantity.Mnemonic, s => (s.Minimum, s.Maximum));
        // Eight measure settings carry ranges, PH and Temperature among them.
        Assert.Equal(8, ranges.Count);
        Assert.Equal((4, 9), ranges["PH"]);
        Assert.Equal((5, 30), ranges["Temperature"]);
        var mappings = repository.GetSingletonEntity<NkeGeneralSettings>().MeasureSettings.ToDictionary(m => m.FileTagName, m => m.Quantity.Mnemonic);
        // Eight NKE file-tag mappings, keyed by the tag as it appears in files.
        Assert.Equal(8, mappings.Count);
        Assert.Equal("PH", mappings["pH"]);
        Assert.Equal("OxygenSaturation", mappings["Oxygé"]);

        // A second StartConfiguration on the same host must leave both the configuration version
        // and the entity count unchanged.
        int version = host.Configuration.Version;
        int count = host.Configuration.Entities.Count;
        host.StartConfiguration(module);
        Assert.Equal((version, count), (host.Configuration.Version, host.Configuration.Entities.Count));
    }

    [Fact]
    public void TreeAndFormsAreDeclared()
    {
        var (host, _) = TestHost.StartConfiguration();

        // Folders may hold only stations, and stations may hold only measures.
        Assert.Equal([typeof(SireneStationBase)], host.ConfigurationTree.AllowedChildren[typeof(Folder)]);
        Assert.Equal([typeof(SirenesMeasure)], host.ConfigurationTree.AllowedChildren[typeof(SireneStationBase)]);
        var nke = host.Forms.Types[typeof(NkeSireneStation)];
        Assert.Equal(AllFieldsBehavior.Hide, nke.AllFieldsBehavior);
        Assert.Contains(new FormField(nameof(NkeSireneStation.ServerAddress), true, SirenesResources.Mail, true), nke.Fields);
        Assert.Contains(new FormField(nameof(NkeSireneStation.FinalInvalidationTimeSeries), false, null, false), nke.Fields);
        Assert.Contains(new FormField(nameof(IjinusSireneStation.DataDirectory), true, "Données", true), host.Forms.Types[typeof(IjinusSireneStation)].Fields);
        // The measure setting form lists exactly these fields, in this order.
        Assert.Equal(["Quantity", "Minimum", "Maximum", "Qualification"], host.Forms.Types[typeof(SirenesMeasureSetting)].Fields.Select(f => f.Name));
    }

    /// <summary>
    /// A zero latitude or longitude counts as absent; SaveChanges then throws a ValidationException
    /// whose message names that coordinate.
    /// </summary>
    [Theory]
    [InlineData(0, 5, "Inser the latitude location")]
    [InlineData(43, 0, "Inser the longitude location")]
    public void StationWithoutCoordinateIsRefused(double latitude, double longitude, string error)
    {
        var (host, _) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        repository.Add(new SireneStation { Name = "S", Location = new Location { Latitude = latitude, Longitude = longitude } });

        Assert.Equal(error, Assert.Throws<ValidationException>(repository.SaveChanges).Message);
    }

    [Fact]
    public void SavedStationAndMeasureGetTheirSeriesAndValidators()
    {
        var (host, _) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var station = new SireneStation { Name = "S", Location = new Location { Latitude = 43, Longitude = 5 } };
        var temperature = repository.GetEntities<Quantity>().Single(q => q.Mnemonic == "Temperature");
        var measure = new SirenesMeasure { Name = "T", Parent = station, ValueTimeSeries = new ScalarTimeSeries { Quantity = temperature } };
        // The Bool measure is expected to get only the fault validator, with no
        // SirenesDefaultValidator.
        var unranged = new SirenesMeasure { Name = "B", Parent = station, ValueTimeSeries = new ScalarTimeSeries { Quantity = repository.GetEntities<Quantity>().Single(q => q.Mnemonic == "Bool") } };
        repository.Add(station);
        repository.Add(measure);
        repository.Add(unranged);
        repository.SaveChanges();

        // Saving the station creates its manual invalidation series with a manual source, parented
        // to the station.
        Assert.IsType<ManualScalarDataSource>(station.ManualInvalidationTimeSeries.Source);
        Assert.Same(station, station.ManualInvalidationTimeSeries.Parent);
        // The value series takes the measure's name.
        Assert.Equal("T", measure.ValueTimeSeries.Name);
        // Validators come in a fixed order: the range check first, then the fault validator.
        Assert.IsType<SirenesDefaultValidator>(measure.ValueTimeSeries.Validators[0]);
        var indicator = Assert.Single(Assert.IsType<ScalarFaultValidator>(measure.ValueTimeSeries.Validators[1]).FaultIndicators);
        // A fault on the value series writes 1 into the station's final invalidation series.
        Assert.Equal((station.FinalInvalidationTimeSeries, 1.0), (indicator.TimeSeries, indicator.Value));
        Assert.Same(measure.ValueTimeSeries, Assert.IsType<SireneMeasureIndicator>(measure.IndicatorTimeSeries.ComputeMethod).InputTimeSeries);
        Assert.IsType<ScalarFaultValidator>(Assert.Single(unranged.ValueTimeSeries.Validators));
    }

    [Fact]
    public void SavingAMeasureWithoutValueSeriesReportsTheEmptyReference()
    {
        var (host, _) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var station = new SireneStation { Name = "S", Location = new Location { Latitude = 43, Longitude = 5 } };
        repository.Add(station);
        repository.Add(new SirenesMeasure { Name = "T", Parent = station });
        // An empty measure setting is added as well; the expected message still names the measure
        // T.
        repository.GetSingletonEntity<SirenesSettings>().MeasureSettings.Add(new SirenesMeasureSetting());

        // The message is the entity name followed by the generic empty-reference text.
        Assert.Equal("T: a required reference is empty.", Assert.Throws<ValidationException>(repository.SaveChanges).Message);
    }

    [Fact]
    public void SetupRegistersThePopDriverAndTheClientModule()
    {
        var (host, _) = TestHost.StartConfiguration();

        // The POP driver is resolved from the host's services by its interface.
        Assert.IsType<NkePopDriver>(host.GetService(typeof(INkePopDriver)));
        Assert.Contains("SirenesModule", ModuleRegistrationMediator.ClientModuleNames);
    }

    /// <summary>
    /// Each row removes one condition in turn: no stations at all, no Ijinus station, the NKE
    /// scheduler off, the Ijinus scheduler off.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(true, false, true, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, true, true, false)]
    public void StartingRegistersATaskPerStationKindWithAnEnabledScheduler(bool nkeStation, bool ijinusStation, bool nkeEnabled, bool ijinusEnabled)
    {
        var (host, module) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var location = new Location { Latitude = 43, Longitude = 5 };
        if (nkeStation)
        {
            repository.Add(new NkeSireneStation { Name = "N", Location = location });
        }

        if (ijinusStation)
        {
            repository.Add(new IjinusSireneStation { Name = "I", Location = location });
        }

        // The scheduler switches live on the singleton settings; the SaveChanges below stores them
        // along with the stations.
        repository.GetSingletonEntity<NkeGeneralSettings>().InfluxScheduler.Enable = nkeEnabled;
        repository.GetSingletonEntity<IjinusGeneralSettings>().InfluxScheduler.Enable = ijinusEnabled;
        repository.SaveChanges();
        host.StartExecution(module);

        // With no stations there is no task, and Assert.All passes on the empty list.
        Assert.All(host.Tasks.Tasks, t => Assert.True(t.Configuration.RunImmediatelyAfterStartup));
        // A task of a kind appears only when a station of that kind exists and its scheduler is
        // enabled.
        Assert.Equal(ijinusStation && ijinusEnabled, host.Tasks.Tasks.Any(t => t.Task is IjinusTask));
        Assert.Equal(nkeStation && nkeEnabled, host.Tasks.Tasks.Any(t => t.Task is NkeTask));
    }

    [Fact]
    public void StartedAddsTheSirenesNodeUnderGeographic()
    {
        var (host, module) = TestHost.StartConfiguration();
        host.StartExecution(module);

        // The geographic node must have exactly one child once execution has started.
        var node = Assert.Single(host.Hierarchies.System.Find(StandardNodes.GeographicNodeId).Children);
        Assert.Equal((Consts.SireneDataNodeId, "Stations sentinelles"), (node.Id, node.Name.ToString()));
    }

    [Fact]
    public void TopkapiUpdateHandsTheStationBackOrWrapsTheFailure()
    {
        var (host, _) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var station = new SireneStation { Name = "S", Location = new Location { Latitude = 43, Longitude = 5 } };
        repository.Add(station);
        repository.SaveChanges();
        // Update works through an import context that wraps the repository.
        var context = new ConfigurationImportContext(repository);
        var service = new SirenesTopkapiImportService();

        // A known id hands the stored station back and reports one loading message.
        service.Update(context, station.Id, []);
        Assert.Same(station, service.TopkapiSireneStation);
        Assert.Equal(["Chargement de la configuration"], context.Messages);
        int version = host.Configuration.Version;
        repository.SaveChanges();
        // The next SaveChanges raises the version by one, so Update left a change in the
        // repository.
        Assert.Equal(version + 1, host.Configuration.Version);

        // An id that matches no station throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => service.Update(context, Guid.NewGuid(), []));
        // When reporting the message fails, the IOException's text "disk" is appended to NoUpdated
        // in a NotSupportedException.
        var failure = Assert.Throws<NotSupportedException>(() => service.Update(new FailingImportContext(context), station.Id, []));
        Assert.Equal($"{SirenesResources.NoUpdated} disk", failure.Message);
        // Import is not implemented and throws.
        Assert.Throws<NotImplementedException>(() => service.Import(context, []));
    }

    /// <summary>
    /// Passes entity access and updates through to the wrapped context but throws an IOException
    /// from ReportMessage, which sends Update down its failure path.
    /// </summary>
    private sealed class FailingImportContext(IConfigurationImportContext inner) : IConfigurationImportContext
    {
        public IEnumerable<FendaVia.Em2s.EntityBase> AllEntities => inner.AllEntities;

        public void ReportMessage(string message) => throw new IOException("disk");

        public void UpdateEntity(FendaVia.Em2s.EntityBase entity) => inner.UpdateEntity(entity);
    }
}
