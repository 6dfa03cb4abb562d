/*
 * Covers how measure values become quality ranks and how stations combine them. Start saves a
 * configured host with one located station and its measures, and Import pushes values through a
 * measure's data source and the dispatcher. The tests then read the computed indicator,
 * invalidation and validity series. MeasureQualification.CalculateRank is also called directly.
 * AppendObservedCompute inside a dispatcher drives the station series from their input series.
 */
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Host;
using FendaVia.Influx.Sirenes;
using FendaVia.Influx.TimeSeries;

namespace Sirenes.Tests;

public class IndicatorTests
{
    /// <summary>
    /// Fixed UTC base time from which every sample time is offset.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void MeasureIndicatorRanksThePercentileOfTheWindow()
    {
        // VeryGood covers 5 to 20 and VeryBad anything above 25; both are set on the Temperature
        // setting.
        var (host, station) = Start("Temperature", new MeasureQualification
        {
            Ranks =
            {
                Rank(MeasureQualityRank.VeryGood, new MeasureQualificationBetweenRule { Minimum = 5, Maximum = 20 }),
                Rank(MeasureQualityRank.VeryBad, new MeasureQualificationGreaterRule { Value = 25 }),
            },
        });
        var measure = Measures(host, station).Single();

        // The first window holds only 10, which lies inside 5..20. The expected values read
        // VeryGood as 1 and VeryBad as 5.
        Import(host, measure, (T0, 10), (T0.AddHours(1), 30), (T0.AddHours(2), 20), (T0.AddDays(2), 15));

        // 0.9 percentile: [10, 30] gives 28; [10, 20, 30] gives 28; the day-old values leave the window of [15].
        Assert.Equal([1.0, 5, 5, 1], measure.IndicatorTimeSeries.DataSamples.Select(s => s.Value));
    }

    [Theory]
    [InlineData("Temperature")]
    [InlineData("Bool")]
    public void MeasureIndicatorIsNoneWithoutQualificationOrSetting(string quantity)
    {
        // The Bool case is the one where Start's FirstOrDefault is expected to find no setting, so
        // nothing qualifies the measure.
        var (host, station) = Start(quantity, null);
        var measure = Measures(host, station).Single();

        Import(host, measure, (T0, 10));

        // Even without a qualification, the single value still produces one indicator sample,
        // valued None.
        Assert.Equal((double)MeasureQualityRank.None, Assert.Single(measure.IndicatorTimeSeries.DataSamples).Value);
    }

    /// <summary>
    /// 10 fits both ranges and takes VeryGood, the earlier one, so Between includes both ends. The
    /// 30 and -3 rows show that Greater and Lower include their limit too.
    /// </summary>
    [Theory]
    [InlineData(4, MeasureQualityRank.None)]
    [InlineData(5, MeasureQualityRank.VeryGood)]
    [InlineData(10, MeasureQualityRank.VeryGood)]
    [InlineData(10.5, MeasureQualityRank.Good)]
    [InlineData(20, MeasureQualityRank.Good)]
    [InlineData(20.5, MeasureQualityRank.None)]
    [InlineData(30, MeasureQualityRank.VeryBad)]
    [InlineData(-3, MeasureQualityRank.Bad)]
    public void CalculateRankTakesTheFirstRuleThatMatches(double value, MeasureQualityRank expected)
    {
        // Ranks are tried in list order. A rank whose rule is null does not match: the value 4
        // falls past Average to None.
        var qualification = new MeasureQualification
        {
            Ranks =
            {
                Rank(MeasureQualityRank.Average, null),
                Rank(MeasureQualityRank.VeryGood, new MeasureQualificationBetweenRule { Minimum = 5, Maximum = 10 }),
                Rank(MeasureQualityRank.Good, new MeasureQualificationBetweenRule { Minimum = 10, Maximum = 20 }),
                Rank(MeasureQualityRank.VeryBad, new MeasureQualificationGreaterRule { Value = 30 }),
                Rank(MeasureQualityRank.Bad, new MeasureQualificationLowerRule { Value = -3 }),
            },
        };

        Assert.Equal(expected, qualification.CalculateRank(value));
    }

    [Fact]
    public void FinalInvalidationFollowsTheManualAndAutomaticSeries()
    {
        var (host, station) = Start("Temperature", null);
        // Both invalidation series use a manual source, whose Enter builds the samples that are
        // then handed to the dispatcher.
        var manual = (ManualScalarDataSource)station.ManualInvalidationTimeSeries.Source;
        var automatic = (ManualScalarDataSource)station.AutomaticInvalidationTimeSeries.Source;

        using (var dispatcher = host.Create("test"))
        {
            // Manual gives 0 at hour 1 and 2 at hour 2; automatic gives 0 at T0 and 1 at hour 3.
            dispatcher.AppendObservedCompute([manual.Enter(T0.AddHours(1), 0), manual.Enter(T0.AddHours(2), 2)], station.ManualInvalidationTimeSeries);
            dispatcher.AppendObservedCompute([automatic.Enter(T0, 0), automatic.Enter(T0.AddHours(3), 1)], station.AutomaticInvalidationTimeSeries);
        }

        // The two series merge by time: T0 gives 0, hour 1 gives 0, hour 2 gives 1 (the manual 2
        // becomes 1), and hour 3 gives 1.
        Assert.Equal([0.0, 0, 1, 1], station.FinalInvalidationTimeSeries.DataSamples.Select(s => s.Value));
        using (var dispatcher = host.Create("test"))
        {
            // Both entries come earlier than everything before: a 0 at hour -1, then a missing
            // sample at hour -2.
            dispatcher.AppendObservedCompute([manual.Enter(T0.AddHours(-1), 0)], station.ManualInvalidationTimeSeries);
            dispatcher.AppendObservedCompute([InfluxDataSampleHelper.CreateMissing<double>(T0.AddHours(-2))], station.ManualInvalidationTimeSeries);
        }

        // The new earliest final sample follows the missing input and is itself missing.
        Assert.True(station.FinalInvalidationTimeSeries.DataSamples[0].IsMissing);
    }

    [Fact]
    public void StationIndicatorTakesTheLargestRecentMeasureIndicator()
    {
        var (host, station) = Start("Temperature", null, "Conductivity");
        // The Temperature and Conductivity measures' indicator series, in that order.
        var (first, second) = (Measures(host, station)[0].IndicatorTimeSeries, Measures(host, station)[1].IndicatorTimeSeries);

        using (var dispatcher = host.Create("test"))
        {
            // SetDataSample writes straight into the indicator series; the AppendObservedCompute
            // calls below then pass the samples on to the station indicator.
            first.SetDataSample(InfluxDataSampleHelper.CreateRaw(T0, 2.0));
            second.SetDataSample(InfluxDataSampleHelper.CreateRaw(T0.AddHours(1), 5.0));
            first.SetDataSample(InfluxDataSampleHelper.CreateRaw(T0.AddHours(13.5), 1.0));
            dispatcher.AppendObservedCompute(first.DataSamples, first);
            dispatcher.AppendObservedCompute(second.DataSamples, second);
            // A missing sample on the first indicator, two days on.
            dispatcher.AppendObservedCompute([InfluxDataSampleHelper.CreateMissing<double>(T0.AddDays(2))], first);
        }

        var result = station.IndicatorTimeSeries.DataSamples;
        // At T0 only 2 exists, and hour one takes the larger 5. At hour 13.5 the 5 is 12.5 hours
        // old and no longer counts, which leaves 1. The missing sample gives 0.
        Assert.Equal([2.0, 5, 1, 0], result.Select(s => s.Value));
        // Only the first result, produced before the second measure had any indicator sample, is
        // flagged estimated.
        Assert.Equal([true, false, false, false], result.Select(s => s.Quality.IsEstimated));
    }

    [Fact]
    public void DefaultValidatorRejectsOutOfRangeOnceStartingGaveItItsSetting()
    {
        var (host, station) = Start("Temperature", null);
        var measure = Measures(host, station).Single();

        // Temperature's default range 5..30 is inclusive: 4.9 and 30.1 fall outside it, while 5
        // and 30 pass.
        Import(host, measure, (T0, 4.9), (T0.AddHours(1), 5), (T0.AddHours(2), 30), (T0.AddHours(3), 30.1));

        Assert.Equal([DataSampleValidity.Invalid, DataSampleValidity.Valid, DataSampleValidity.Valid, DataSampleValidity.Invalid], measure.ValueTimeSeries.DataSamples.Select(s => s.Validity));
        // Each invalid sample sets the station's final invalidation to 1 at its own time.
        Assert.Equal([T0, T0.AddHours(3)], station.FinalInvalidationTimeSeries.DataSamples.Where(s => s.Value == 1).Select(s => s.Time));
    }

    [Fact]
    public void StartingAddsAHiddenClientPerLocatedStation()
    {
        // The located station has two measures; the unlocated station from Start gets no client.
        var (host, station) = Start("Temperature", null, "Conductivity");
        var clients = host.EntityStore.GetEntities<ClientSireneStation>().ToList();

        var client = Assert.Single(clients);
        Assert.True(client.IsHidden);
        // The client keeps the station's id, indicator series and photo.
        Assert.Equal((station.Id, station.IndicatorTimeSeries, station.Photo), (client.OriginalIdentier, client.IndicatorTimeSeries, client.Photo));
        // The expected list puts Conductivité first, the reverse of the order in which the
        // measures were created.
        Assert.Equal(["Conductivité", "Température"], client.Measures.Select(m => m.Name));
    }

    private static MeasureQualificationRank Rank(MeasureQualityRank rank, MeasureQualificationRule rule) => new() { QualityRank = rank, Rule = rule };

    /// <summary>
    /// Reads the station's measures from the running EntityStore rather than from the repository.
    /// </summary>
    private static List<SirenesMeasure> Measures(InfluxHost host, SireneStationBase station) =>
        host.EntityStore.GetEntities<SirenesMeasure>().Where(m => m.Parent == station).ToList();

    /// <summary>
    /// A started host with a located station (photo and automatic invalidation series set) measuring the
    /// quantities, the first of them qualified, and an unlocated station that has no client view.
    /// </summary>
    private static (InfluxHost Host, SireneStation Station) Start(string quantity, MeasureQualification qualification, params string[] others)
    {
        var (host, module) = TestHost.StartConfiguration();
        using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        // The automatic invalidation series gets a manual source so that tests can enter values
        // into it; the photo is there for the client view to copy.
        var station = new SireneStation
        {
            Name = "S",
            Location = new Location { Latitude = 43, Longitude = 5 },
            Photo = new SireneStationPhoto { Photo = [1] },
            AutomaticInvalidationTimeSeries = new ScalarTimeSeries { Source = new ManualScalarDataSource() },
        };
        repository.Add(station);
        // Saved with no Location, so it serves as the unlocated station.
        repository.Add(new SireneStation { Name = "Unlocated" });
        foreach (string mnemonic in others.Prepend(quantity))
        {
            // Each measure reads through an NkeDataSource tagged with the quantity mnemonic, which
            // gives Import a source to scale through.
            var value = new ScalarTimeSeries { Source = new NkeDataSource { FileTagName = mnemonic }, Quantity = repository.GetEntities<Quantity>().Single(q => q.Mnemonic == mnemonic) };
            repository.Add(new SirenesMeasure { Name = value.Quantity.Name, Parent = station, ValueTimeSeries = value });
        }

        var settings = repository.GetSingletonEntity<SirenesSettings>();
        // The null-conditional assignment leaves the settings untouched when no setting has that
        // mnemonic.
        settings.MeasureSettings.FirstOrDefault(s => s.Quantity.Mnemonic == quantity)?.Qualification = qualification;
        repository.Update(settings);
        repository.SaveChanges();
        // Execution starts only after the save, so starting sees the saved settings and
        // qualification.
        host.StartExecution(module);
        return (host, station);
    }

    /// <summary>Imports the values into the measure's value series as the tasks do.</summary>
    private static void Import(InfluxHost host, SirenesMeasure measure, params (DateTime Time, double Value)[] values)
    {
        // Builds raw samples at the given times and values.
        var samples = values.Select(v => InfluxDataSampleHelper.CreateRaw(v.Time, v.Value)).ToList();
        // Inside one dispatcher, the samples go first to the measure's NkeDataSource and then to
        // AppendObservedCompute, which updates indicator and validity results.
        using var dispatcher = host.Create("test");
        ((NkeDataSource)measure.ValueTimeSeries.Source).ScaleAndSaveDataSamples(samples, DateTime.MaxValue);
        dispatcher.AppendObservedCompute(samples, measure.ValueTimeSeries);
    }
}
