/*
 * Exercises the Ijinus binary-file station from file bytes to imported samples. The Write helper
 * lays out records in temporary folders, and IJinusParser is called on them directly. Save and Run
 * drive the configuration repository and the scheduled task against the same files. Saving a
 * station with DownloadConfigurationAndUpdate set reads data types from its folder and builds a
 * measure and a raw series for each type. Run then imports, scales, qualifies, and archives or
 * deletes each file. Type 8 files start with a Unix-seconds header followed by type, decimals and
 * value records, and type 9 files hold float-timed records.
 */
using System.Diagnostics;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Host;
using FendaVia.Influx.Sirenes;
using FendaVia.Influx.Sirenes.IJinus;
using FendaVia.Influx.Sirenes.Ijinus;

namespace Sirenes.Tests;

public class IjinusTests
{
    /// <summary>
    /// Data-type codes are kept as byte constants so they can go straight to Write and also appear
    /// inside the byte-array attribute data below.
    /// </summary>
    private const byte Temp16 = (byte)IJinusDataTypes.Temp16;
    private const byte PH = (byte)IJinusDataTypes.pH;
    /// <summary>
    /// One UTC instant is shared by the file headers and the expected sample times; Seconds turns
    /// it into the int that the files hold.
    /// </summary>
    private static readonly DateTime Time = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void SavingStationCreatesOneMeasureAndOneRawSeriesPerTypeOfTheTenNewestFiles()
    {
        string folder = TestHost.CreateFolder();
        // old.bin carries the only Conductivity record. It is written first and followed by a
        // pause, so it is the oldest file, falls outside the ten newest, and no Conductivity
        // measure is expected.
        Write(folder, "old.bin", (byte)8, Seconds(Time), (byte)IJinusDataTypes.Conductivity, (byte)0, 500);
        // Gives old.bin an earlier write time than the ten files that follow it.
        Thread.Sleep(100);
        // Only new0.bin holds a pH record, so both types have to come from scanning the new files.
        Write(folder, "new0.bin", (byte)8, Seconds(Time), Temp16, (byte)1, 215, PH, (byte)1, 72);
        for (int i = 1; i < 10; i++)
        {
            Write(folder, $"new{i}.bin", (byte)8, Seconds(Time), Temp16, (byte)1, 215);
        }

        // Saving the station with DownloadConfigurationAndUpdate set is what creates the measures
        // and raw series checked below.
        var (host, _, repository, station) = Save(folder);

        var measures = host.Configuration.Entities.OfType<SirenesMeasure>().ToList();
        // Measures follow the order in which the types first appear in new0.bin: Temp16, then pH.
        Assert.Equal([IJinusDataTypes.Temp16, IJinusDataTypes.pH], measures.Select(m => DataId(m.ValueTimeSeries)));
        Assert.All(measures, m => Assert.Same(station, m.Parent));
        // Each measure's indicator series is computed by a SireneMeasureIndicator that reads that
        // measure's own value series.
        Assert.All(measures, m => Assert.Same(m.ValueTimeSeries, Assert.IsType<SireneMeasureIndicator>(m.IndicatorTimeSeries.ComputeMethod).InputTimeSeries));
        // Temp16 is expected to map to the Temperature quantity and pH to PH.
        Assert.Equal(["Temperature", "PH"], measures.Select(m => m.ValueTimeSeries.Quantity.Mnemonic));
        Assert.Equal(measures.Select(m => m.ValueTimeSeries.Quantity.Name), measures.Select(m => m.Name));

        // The station must have exactly one Folder child, the raw folder holding one series per
        // data type.
        Folder raw = host.Configuration.Entities.OfType<Folder>().Single(f => f.Parent == station);
        var rawSeries = host.Configuration.Entities.OfType<ScalarTimeSeries>().Where(s => s.Parent == raw).ToList();
        Assert.Equal([IJinusDataTypes.Temp16, IJinusDataTypes.pH], rawSeries.Select(DataId));
        Assert.Equal(measures.Select(m => m.ValueTimeSeries.Quantity), rawSeries.Select(s => s.Quantity));

        // Saving the station again with no new data types must add no entities.
        int count = host.Configuration.Entities.Count;
        repository.Update(station);
        repository.SaveChanges();
        Assert.Equal(count, host.Configuration.Entities.Count);

        // A new type gets its raw series; a series that the user put in the raw folder, with no source, is passed over.
        repository.Add(new ScalarTimeSeries { Name = "Manual", Parent = raw });
        // new10.bin is now among the newest files and brings a Conductivity record, so the next
        // save adds a raw series for it.
        Write(folder, "new10.bin", (byte)8, Seconds(Time), (byte)IJinusDataTypes.Conductivity, (byte)0, 500);
        repository.Update(station);
        repository.SaveChanges();
        // The property pattern matches only series whose Source is an IJinusDataSource with that
        // DataId, so the sourceless Manual series is not counted and exactly one Conductivity
        // series must exist.
        Assert.Single(host.Configuration.Entities.OfType<ScalarTimeSeries>(), s => s.Parent == raw && s.Source is IJinusDataSource { DataId: IJinusDataTypes.Conductivity });
    }

    /// <summary>
    /// Both values of archive run the same import; only what happens to the consumed file differs.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TaskImportsScaledValuesRecomputesIndicatorAndArchivesOrDeletesTheFile(bool archive)
    {
        string folder = TestHost.CreateFolder();
        // With null, the station has no archive directory and the imported file is expected to be
        // deleted rather than moved.
        string archiveFolder = archive ? Path.Combine(folder, "archive") : null;
        // A decimals byte of 2 turns the stored 1234 into a raw value of 12.34.
        string file = Write(folder, "a.bin", (byte)8, Seconds(Time), Temp16, (byte)2, 1234);
        var (host, module, repository, station) = Save(folder, archiveFolder);
        var settings = repository.GetSingletonEntity<SirenesSettings>();
        // A Good rank between 25 and 26 is put on the Temperature setting so that the scaled value
        // 25.68 falls inside it.
        settings.MeasureSettings.Single(s => s.Quantity.Mnemonic == "Temperature").Qualification = new MeasureQualification
        {
            Ranks = { new MeasureQualificationRank { QualityRank = MeasureQualityRank.Good, Rule = new MeasureQualificationBetweenRule { Minimum = 25, Maximum = 26 } } },
        };
        var measure = host.Configuration.Entities.OfType<SirenesMeasure>().Single();
        var source = (IJinusDataSource)measure.ValueTimeSeries.Source;
        // Scale and offset give 12.34 × 2 + 1 = 25.68 in the measure's value series, while the raw
        // series keeps 12.34.
        source.DataScale = 2;
        source.DataOffset = 1;

        // Run saves this same repository before starting execution, after the settings and source
        // edits above.
        Run(host, module, repository);

        var sample = Assert.Single(measure.ValueTimeSeries.DataSamples);
        // Rounding to six places absorbs the floating-point error in 12.34 × 2 + 1.
        Assert.Equal((Time, 25.68), (sample.Time, Math.Round(sample.Value, 6)));
        var rawSample = Assert.Single(RawSeries(host, station).DataSamples);
        Assert.Equal(12.34, rawSample.Value, 6);
        var indicator = Assert.Single(measure.IndicatorTimeSeries.DataSamples);
        // The indicator series stores each rank as its numeric value.
        Assert.Equal((Time, (double)MeasureQualityRank.Good), (indicator.Time, indicator.Value));
        Assert.False(File.Exists(file));
        // The archived file keeps its name and sits under the archive folder.
        Assert.Equal(archive, File.Exists(Path.Combine(folder, "archive", "a.bin")));
    }

    [Fact]
    public void TaskReportsStationWhoseFileFailsAndRunsTheNextStation()
    {
        // Each station gets its own folder; the first one, named Ijinus by Save, is the one made
        // to fail.
        string badFolder = TestHost.CreateFolder();
        string goodFolder = TestHost.CreateFolder();
        // At this point a.bin is still a valid file, because Save reads its data types when it
        // creates the measure.
        string bad = Write(badFolder, "a.bin", (byte)8, Seconds(Time), Temp16, (byte)0, 20);
        string good = Write(goodFolder, "b.bin", (byte)8, Seconds(Time), Temp16, (byte)0, 21);
        var (host, module, repository, _) = Save(badFolder);
        var goodStation = new IjinusSireneStation { Name = "Good", Location = new Location { Latitude = 43.6, Longitude = 1.44 }, DataDirectory = goodFolder, DownloadConfigurationAndUpdate = true };
        repository.Add(goodStation);
        repository.SaveChanges();
        // The value is rewritten as a two-byte short where the earlier file held a four-byte int,
        // so the record is cut short and parsing it at run time ends in EndOfStreamException.
        Write(badFolder, "a.bin", (byte)8, Seconds(Time), Temp16, (byte)0, (short)20);

        // Only Error events are kept: one naming the failing station, then one carrying the
        // exception.
        var errors = TestHost.CaptureTrace(() => Run(host, module, repository)).Where(e => e.Type == TraceEventType.Error).Select(e => e.Message).ToList();
        Assert.Equal(2, errors.Count);
        Assert.Equal($"{SirenesResources.ErrorProcessing} Ijinus", errors[0]);
        Assert.Contains(nameof(EndOfStreamException), errors[1]);
        // The failing file stays in place, while the good station's file is consumed.
        Assert.True(File.Exists(bad));
        Assert.False(File.Exists(good));
        var measure = host.Configuration.Entities.OfType<SirenesMeasure>().Single(m => m.Parent == goodStation);
        // A decimals byte of 0 leaves 21 unscaled.
        Assert.Equal(21, Assert.Single(measure.ValueTimeSeries.DataSamples).Value);
    }

    [Fact]
    public void ParserReadsType8ValuesWithTheirDecimalsAtTheHeaderTime()
    {
        // The records mix value widths. Bool takes one byte, Real a float, and Temp16 and
        // Conductivity an int, each after its type and decimals bytes.
        string file = Write(TestHost.CreateFolder(), "a.bin", (byte)8, Seconds(Time),
            (byte)IJinusDataTypes.Bool, (byte)0, (byte)1, (byte)IJinusDataTypes.Real, (byte)3, 2.5f,
            Temp16, (byte)0xE2, -1234, (byte)IJinusDataTypes.Conductivity, (byte)0, 500);

        // GetDataTypes lists one type per record, in file order.
        Assert.Equal([IJinusDataTypes.Bool, IJinusDataTypes.Real, IJinusDataTypes.Temp16, IJinusDataTypes.Conductivity], IJinusParser.GetDataTypes(file));
        Assert.Equal([(Time, 1.0)], Samples(file, IJinusDataTypes.Bool));
        // Real comes back as written, 2.5, even though its decimals byte is 3.
        Assert.Equal([(Time, 2.5)], Samples(file, IJinusDataTypes.Real));
        Assert.Equal([(Time, -12.34)], Samples(file, IJinusDataTypes.Temp16));
        Assert.Equal([(Time, 500.0)], Samples(file, IJinusDataTypes.Conductivity));
    }

    [Fact]
    public void ParserGivesAllType8SamplesTheTimeOfTheDateRecord()
    {
        // The Date record, three hours after the header, sets the time of every sample in the
        // file, including the one written before it.
        DateTime date = Time.AddHours(3);
        string file = Write(TestHost.CreateFolder(), "a.bin", (byte)8, Seconds(Time),
            Temp16, (byte)1, 215, (byte)IJinusDataTypes.Date, (byte)0, Seconds(date), Temp16, (byte)1, 220);

        // A decimals byte of 1 gives 215 → 21.5 and 220 → 22.0, both at the Date record's time
        // rather than the header's.
        Assert.Equal([(date, 21.5), (date, 22.0)], Samples(file, IJinusDataTypes.Temp16));
    }

    [Fact]
    public void ParserReadsType9CubeAsSamplesAtTheTimeOfEachRecord()
    {
        // Times are multiples of 128 s, so that a float holds them exactly.
        float t0 = 1_700_000_000f, t1 = 1_700_000_128f;
        // Three shorts follow the type byte. Each record then holds a float Unix time, three
        // floats not checked here, and two Temp16 values.
        string file = Write(TestHost.CreateFolder(), "a.bin", (byte)9, (short)2, (short)2, (short)3,
            t0, 90f, 91f, 92f, 1.5f, 2.5f,
            t1, 93f, 94f, 95f, 3.5f, 4.5f);

        DateTime time0 = DateTime.UnixEpoch.AddSeconds(t0), time1 = DateTime.UnixEpoch.AddSeconds(t1);
        // Each value takes the time of its own record.
        Assert.Equal([(time0, 1.5), (time0, 2.5), (time1, 3.5), (time1, 4.5)], Samples(file, IJinusDataTypes.Temp16));
    }

    [Fact]
    public void ParserRejectsUnknownFileTypeNamingTheFile()
    {
        // Type byte 7 is not a layout the parser knows.
        string file = Write(TestHost.CreateFolder(), "unknown.bin", (byte)7, Seconds(Time));

        var exception = Assert.Throws<InvalidDataException>(() => IJinusParser.GetDataTypes(file));
        // The message must include the full path so that the rejected file can be found.
        Assert.Contains(file, exception.Message);
    }

    /// <summary>
    /// The type 8 file stops two bytes into a value, and the type 9 file holds its three header
    /// shorts and just one float.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 8, 0, 0, 0, 0, Temp16, 0, 1, 2 })]
    [InlineData(new byte[] { 9, 1, 0, 1, 0, 2, 0, 0, 0, 0, 0 })]
    public void ParserFailsOnTruncatedFile(byte[] content)
    {
        string file = Path.Combine(TestHost.CreateFolder(), "truncated.bin");
        File.WriteAllBytes(file, content);

        Assert.Throws<EndOfStreamException>(() => IJinusParser.GetDataTypes(file));
    }

    /// <summary>
    /// Returns whole seconds since the Unix epoch as a four-byte int, the header and Date format of
    /// type 8 files; fractions of a second are dropped.
    /// </summary>
    private static int Seconds(DateTime time) => (int)(time - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Reads the data type a raw or value series was built for; the series' Source must be an
    /// IJinusDataSource.
    /// </summary>
    private static IJinusDataTypes DataId(ScalarTimeSeries series) => ((IJinusDataSource)series.Source).DataId;

    /// <summary>
    /// Expects exactly one series under any folder of the station, so it only suits tests with a
    /// single data type.
    /// </summary>
    private static ScalarTimeSeries RawSeries(InfluxHost host, EntityBase station) =>
        host.Configuration.Entities.OfType<ScalarTimeSeries>().Single(s => s.Parent is Folder && s.Parent.Parent == station);

    private static List<(DateTime, double)> Samples(string file, IJinusDataTypes type) =>
        IJinusParser.GetDataSamples(file, type).Select(s => (s.Time, Math.Round(s.Value, 6))).ToList();

    /// <summary>Writes the items one after the other, each as its own type (byte, short, int or float).</summary>
    private static string Write(string folder, string name, params object[] items)
    {
        string path = Path.Combine(folder, name);
        // BinaryWriter writes little-endian, and disposing it at the end of the method closes the
        // file before the path reaches the parser.
        using var writer = new BinaryWriter(File.Create(path));
        foreach (object item in items)
        {
            // A value of any other type, such as a double, matches no case and writes nothing;
            // unmarked integer literals are ints and take four bytes.
            switch (item)
            {
                case byte b: writer.Write(b); break;
                case short s: writer.Write(s); break;
                case int i: writer.Write(i); break;
                case float f: writer.Write(f); break;
            }
        }

        return path;
    }

    /// <summary>
    /// Starts a configuration host and saves one located Ijinus station on the folder;
    /// DownloadConfigurationAndUpdate makes the save read the folder's data types and build the
    /// measures.
    /// </summary>
    private static (InfluxHost, SirenesModule, IConfigurationRepository, IjinusSireneStation) Save(string folder, string archive = null)
    {
        var (host, module) = TestHost.StartConfiguration();
        var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var station = new IjinusSireneStation
        {
            Name = "Ijinus", Location = new Location { Latitude = 43.6, Longitude = 1.44 },
            DataDirectory = folder, ArchiveDirectory = archive, DownloadConfigurationAndUpdate = true,
        };
        repository.Add(station);
        repository.SaveChanges();
        return (host, module, repository, station);
    }

    /// <summary>
    /// Enables and saves the Ijinus scheduler before StartExecution, because tasks are only
    /// registered for an enabled scheduler; the single registered task is then run once in place.
    /// </summary>
    private static void Run(InfluxHost host, SirenesModule module, IConfigurationRepository repository)
    {
        var settings = repository.GetSingletonEntity<IjinusGeneralSettings>();
        settings.InfluxScheduler.Enable = true;
        repository.Update(settings);
        repository.SaveChanges();
        host.StartExecution(module);
        host.RunTask(host.Tasks.Tasks.Single());
    }
}
