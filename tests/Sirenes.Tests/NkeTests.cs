/*
 * Covers NKE stations, which receive their measure files as mail attachments. NkePopDriver
 * downloads attachments from a local Pop3Server into NKE folders under the data directory.
 * NkeParser reads the declared tags and the timed rows of a mesures file. Saving a station builds
 * measures and raw series from those tags, and the scheduled NkeTask imports the values. Data rows
 * start with a twelve-digit day, month, two-digit year, hour, minute and second stamp, read in the
 * station's time zone, followed by the values in declaration order.
 */
using System.Diagnostics;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Host;
using FendaVia.Influx.Sirenes;

namespace Sirenes.Tests;

public class NkeTests
{
    /// <summary>
    /// Two tag declarations, Temperature and Batterie, whose values come in that order in each row.
    /// </summary>
    private const string Declarations = "v:1,Temperature,°C\nv:2,Batterie,V\n";

    [Fact]
    public void DownloadStopsAtTheHistoryLimitAndAtAnAttachmentAlreadyDownloaded()
    {
        InfluxEnvironment.DataDirectory = TestHost.CreateFolder();
        using var server = new Pop3Server();
        // Mail ages are relative to now, so the history limit check does not depend on when the
        // test runs.
        var now = DateTimeOffset.Now;
        server.AddMail("nke", now.AddDays(-40), ("old.txt", "old"));
        server.AddMail("nke", now.AddDays(-3), ("a.txt", "a"));
        server.AddMail("nke", now.AddDays(-2), ("b.txt", "b"));
        var settings = new NkeGeneralSettings();
        var station = Station("S", server.Port, "ST01");

        // old.txt, forty days old, lies past the history limit of a default NkeGeneralSettings and
        // is not fetched.
        string folder = new NkePopDriver().DownloadAttachments(settings, station);

        string process = Path.Combine(InfluxEnvironment.DataDirectory, "NKE", "Process");
        // Attachments are stored in NKE/Emails/<user name> under the data directory, and that
        // folder is returned.
        Assert.Equal(Path.Combine(InfluxEnvironment.DataDirectory, "NKE", "Emails", "nke"), folder);
        Assert.Equal(["a.txt", "b.txt"], FileNames(folder));
        Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "b.txt")));
        // A copy of each new attachment goes to NKE/Process, its name prefixed with the user name
        // and '#'.
        Assert.Equal(["nke#a.txt", "nke#b.txt"], FileNames(process));
        Assert.Equal("a", File.ReadAllText(Path.Combine(process, "nke#a.txt")));

        // A newer mail is fetched, then b.txt, already there, ends the walk: the deleted a.txt stays gone.
        File.Delete(Path.Combine(folder, "a.txt"));
        // Emptying Process means that only attachments fetched by the next call appear in it.
        Array.ForEach(Directory.GetFiles(process), File.Delete);
        server.AddMail("nke", now.AddDays(-1), ("c.txt", "c"));
        new NkePopDriver().DownloadAttachments(settings, station);

        Assert.Equal(["b.txt", "c.txt"], FileNames(folder));
        // Only c.txt was fetched by the second call.
        Assert.Equal(["nke#c.txt"], FileNames(process));
    }

    [Fact]
    public void SavingAStationCreatesOneMeasureAndOneRawSeriesPerTagOnce()
    {
        using var server = new Pop3Server();
        // SaveStation sets DownloadConfigurationAndUpdate, so the save downloads the mail and
        // builds entities from its tags.
        var (host, _, repository, station) = SaveStation(server);

        var measures = repository.GetEntities<SirenesMeasure>().Where(m => m.Parent == station).ToList();
        // Temperature maps to a quantity and takes that quantity's name. Batterie has no mapping,
        // so its measure keeps the tag name and has no quantity.
        Assert.Equal(["Température", "Batterie"], measures.Select(m => m.Name));
        Assert.Equal(["Temperature", "Batterie"], measures.Select(m => Assert.IsType<NkeDataSource>(m.ValueTimeSeries.Source).FileTagName));
        Assert.Equal(["Temperature", null], measures.Select(m => m.ValueTimeSeries.Quantity?.Mnemonic));
        var folder = Assert.Single(repository.GetEntities<Folder>(), f => f.Parent == station);
        // The raw folder is named from resources, and its series are named after their tags.
        Assert.Equal(SirenesResources.RawData, folder.Name);
        var raw = repository.GetEntities<ScalarTimeSeries>().Where(s => s.Parent == folder).ToList();
        Assert.Equal(["Temperature", "Batterie"], raw.Select(s => s.Name));
        Assert.Equal(["Temperature", "Batterie"], raw.Select(s => Assert.IsType<NkeDataSource>(s.Source).FileTagName));

        int count = host.Configuration.Entities.Count;
        // Saving again with the same tags adds no entities.
        repository.Update(station);
        repository.SaveChanges();
        Assert.Equal(count, host.Configuration.Entities.Count);
    }

    [Fact]
    public void NkeTaskImportsTheMailedValuesDespiteAFailingStation()
    {
        using var server = new Pop3Server();
        // Nothing listens on a free port, so this station's download fails with a SocketException.
        var failing = Station("Down", Pop3Server.FreePort(), "ST02");
        var (host, module, repository, _) = SaveStation(server, failing);
        // Mailed after the save: only the task's download brings it.
        server.AddMail("nke", DateTimeOffset.Now, ("NKE_20261202_ST01_mesures.txt", Declarations + "021226120000 14 3.5 0\n"));
        StartExecutionWithTheScheduler(host, module, repository);

        // The single NKE task handles both stations, and errors are listed in trace order.
        var errors = TestHost.CaptureTrace(() => host.RunTask(host.Tasks.Tasks.Single())).Where(e => e.Type == TraceEventType.Error).ToList();

        // Noon in the stamps, read in the Europe/Paris zone, is 11:00 UTC in winter.
        DateTime[] times = [new(2026, 12, 1, 11, 0, 0, DateTimeKind.Utc), new(2026, 12, 2, 11, 0, 0, DateTimeKind.Utc)];
        var measure = host.EntityStore.GetEntities<SirenesMeasure>().Single(m => m.Name == "Température");
        // Rows from both files are imported: the one mailed before the save and the one mailed
        // after it.
        Assert.Equal([(times[0], 12.5), (times[1], 14)], measure.ValueTimeSeries.DataSamples.Select(s => (s.Time, s.Value)));
        Assert.Equal(times, measure.IndicatorTimeSeries.DataSamples.Select(s => s.Time));
        var raw = host.EntityStore.GetEntities<ScalarTimeSeries>().Single(s => s.Parent is Folder && s.Name == "Batterie");
        Assert.Equal([(times[0], 3.6), (times[1], 3.5)], raw.DataSamples.Select(s => (s.Time, s.Value)));
        // The task leaves Process empty once its files are imported.
        Assert.Empty(Directory.GetFiles(NkeEnvironment.ProcessDirectory));
        // The failing station is reported first, by name, and then the socket error.
        Assert.Equal($"{SirenesResources.ErrorProcessing} Down", errors[0].Message);
        Assert.Contains(nameof(System.Net.Sockets.SocketException), errors[1].Message);
    }

    [Fact]
    public void NkeTaskFillsTheRawSeriesOfAMeasureAndFolderMadeBeforeTheDownload()
    {
        InfluxEnvironment.DataDirectory = TestHost.CreateFolder();
        using var server = new Pop3Server();
        var (host, module) = TestHost.StartConfiguration();
        var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        // The station, its measure and the folder are saved before DownloadConfigurationAndUpdate
        // is set and before any mail exists.
        var station = Station("Étang", server.Port, "ST01");
        repository.Add(station);
        repository.Add(new SirenesMeasure { Name = "Eau", Parent = station, ValueTimeSeries = new ScalarTimeSeries { Source = new NkeDataSource { FileTagName = "Temperature" } } });
        // The user's folder, holding a series with no source, becomes the raw folder.
        var folder = new Folder { Name = "Brut", Parent = station };
        repository.Add(folder);
        repository.Add(new ScalarTimeSeries { Name = "Manual", Parent = folder });
        repository.SaveChanges();
        server.AddMail("nke", DateTimeOffset.Now.AddDays(-1), ("NKE_20261201_ST01_mesures.txt", Declarations + "011226120000 12.5 3.6 0\n"));
        // The flag set here is saved by the SaveChanges in StartExecutionWithTheScheduler, on the
        // same repository.
        station.DownloadConfigurationAndUpdate = true;
        repository.Update(station);
        StartExecutionWithTheScheduler(host, module, repository);

        host.RunTask(host.Tasks.Tasks.Single());

        var value = host.EntityStore.GetEntities<SirenesMeasure>().Single(m => m.Name == "Eau").ValueTimeSeries;
        // The raw series for the Temperature tag is created in the user's Brut folder.
        var raw = host.EntityStore.GetEntities<ScalarTimeSeries>().Single(s => s.Parent == folder && s.Name == "Temperature");
        Assert.Equal([12.5], value.DataSamples.Select(s => s.Value));
        // Both the user's measure, tagged Temperature, and the raw series receive 12.5.
        Assert.Equal([12.5], raw.DataSamples.Select(s => s.Value));
    }

    [Fact]
    public void ParserSkipsRowsBeforeTheDeclarations()
    {
        // The row before the declarations is skipped, and the pH declaration has an empty unit.
        string file = WriteFile("011226100000 1 2 0", "v:1,Temperature,°C", "v:2,pH,", "011226120000 12.5 7.9 0");

        var measures = NkeParser.GetMeasureData(file, null);

        Assert.Equal(["Temperature", "pH"], measures.Select(m => m.FileTagName));
        Assert.Equal([12.5], measures[0].DataSamples.Select(s => s.Value));
        Assert.Equal([7.9], measures[1].DataSamples.Select(s => s.Value));
    }

    [Fact]
    public void ParserReadsTimesInTheStationZoneElseInTheMachineZone()
    {
        string file = WriteFile("v:1,Temperature,°C", "011226120000 12.5 0");
        DateTime TimeIn(SystemTimeZone zone) => Assert.Single(Assert.Single(NkeParser.GetMeasureData(file, zone)).DataSamples).Time;

        DateTime paris = TimeIn(new SystemTimeZone { TimeZoneId = "Europe/Paris" });
        // Noon in Paris comes back as 11:00 UTC, with Kind Utc.
        Assert.Equal((new DateTime(2026, 12, 1, 11, 0, 0), DateTimeKind.Utc), (paris, paris.Kind));
        DateTime machine = TimeZoneInfo.ConvertTimeToUtc(new DateTime(2026, 12, 1, 12, 0, 0), TimeZoneInfo.Local);
        // A null zone and an id that is not found both fall back to the machine's local zone.
        foreach (SystemTimeZone zone in new[] { null, new SystemTimeZone { TimeZoneId = "Nowhere/Unknown" } })
        {
            DateTime time = TimeIn(zone);
            Assert.Equal((machine, DateTimeKind.Utc), (time, time.Kind));
        }
    }

    [Fact]
    public void ParserWrapsABadNumber()
    {
        // "12.5x" cannot be parsed as a number.
        string file = WriteFile("v:1,Temperature,°C", "011226120000 12.5x 0");

        var error = Assert.Throws<InvalidOperationException>(() => NkeParser.GetMeasureData(file, null));

        // The wrapping exception names the file and keeps the FormatException as its inner
        // exception.
        Assert.Equal($"{SirenesResources.ErrorProcessing} {file}", error.Message);
        Assert.IsType<FormatException>(error.InnerException);
    }

    [Fact]
    public void TagsAreReadTrimmedOnlyFromAMesuresFile()
    {
        string folder = Path.GetDirectoryName(WriteFile("v:1, Temperature,°C"));
        // Tags are read from a folder, with the space before Temperature trimmed.
        Assert.Equal(["Temperature"], NkeParser.GetMeasureTags(folder));
        // Once renamed to an alarmes file, it is no longer read for tags.
        File.Move(Path.Combine(folder, "NKE_20261201_ST01_mesures.txt"), Path.Combine(folder, "NKE_20261201_ST01_alarmes.txt"));

        Assert.Empty(NkeParser.GetMeasureTags(folder));
    }

    private static (InfluxHost Host, SirenesModule Module, IConfigurationRepository Repository, NkeSireneStation Station) SaveStation(
        Pop3Server server, params NkeSireneStation[] others)
    {
        // Points the data directory at a fresh folder and mails one file dated the day before, all
        // before the host starts.
        InfluxEnvironment.DataDirectory = TestHost.CreateFolder();
        server.AddMail("nke", DateTimeOffset.Now.AddDays(-1), ("NKE_20261201_ST01_mesures.txt", Declarations + "011226120000 12.5 3.6 0\n"));
        var (host, module) = TestHost.StartConfiguration();
        var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
        var station = Station("Étang", server.Port, "ST01");
        station.DownloadConfigurationAndUpdate = true;
        // Extra stations are added before the main one.
        Array.ForEach(others, repository.Add);
        repository.Add(station);
        repository.SaveChanges();
        return (host, module, repository, station);
    }

    private static void StartExecutionWithTheScheduler(InfluxHost host, SirenesModule module, IConfigurationRepository repository)
    {
        // The NKE scheduler is enabled and saved before StartExecution so that the NkeTask gets
        // registered.
        var settings = repository.GetSingletonEntity<NkeGeneralSettings>();
        settings.InfluxScheduler.Enable = true;
        repository.Update(settings);
        repository.SaveChanges();
        host.StartExecution(module);
    }

    /// <summary>
    /// UserName matches the mailbox passed to AddMail, and ST01 is the identifier in the mailed
    /// file names.
    /// </summary>
    private static NkeSireneStation Station(string name, int port, string identifier) => new()
    {
        Name = name,
        Location = new Location { Latitude = 43.3, Longitude = 5.4 },
        ServerAddress = "127.0.0.1",
        ServerPort = port,
        UseSsl = false,
        UserName = "nke",
        Password = Pop3Server.Password,
        StationIdentifier = identifier,
        SystemTimeZone = new SystemTimeZone { TimeZoneId = "Europe/Paris" },
    };

    private static string WriteFile(params string[] lines)
    {
        // The name ends in _mesures.txt, which GetMeasureTags requires.
        string file = Path.Combine(TestHost.CreateFolder(), "NKE_20261201_ST01_mesures.txt");
        File.WriteAllLines(file, lines);
        return file;
    }

    /// <summary>
    /// Names are sorted so that assertions do not depend on directory listing order.
    /// </summary>
    private static string[] FileNames(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
}
