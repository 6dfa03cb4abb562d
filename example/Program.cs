// The start: a short console program that does the host's part for the Sirenes module, on the host stand-in.
// dotnet run --project example -- <latitude> <longitude> <ijinus-data-folder> [<pop3-server> <port> <user> <password> <station-identifier>]
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Host;
using FendaVia.Influx.Sirenes;

// Three arguments set up only the Ijinus station, and eight add the NKE POP3 station. Any other
// count prints the usage and exits with 2, apart from the 1 used for validation and runtime
// errors.
if (args.Length != 3 && args.Length != 8)
{
    Console.Error.WriteLine("usage: <latitude> <longitude> <ijinus-data-folder> [<pop3-server> <port> <user> <password> <station-identifier>]");
    return 2;
}

// The invariant culture makes the ranges and sample values printed below use a dot as the decimal
// separator whatever the machine's locale. The coordinate and port parsing also passes the
// invariant culture explicitly.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Any exception from here to the last print, such as a latitude that double.Parse rejects, reaches
// the final catch. It writes the message to standard error and returns 1.
try
{
    // The steps run in the order Initialize, Setup, StartConfiguration, StartExecution, then each
    // task. The print after each step shows what that step produced.
    var host = new InfluxHost();
    var module = new SirenesModule();
    host.Initialize(module);
    // The host sets up the module's services before anything is saved: a station save reaches INkePopDriver.
    host.Setup(module);
    var options = host.Runtime.Features.ConfiguratorOptions;
    Console.WriteLine($"Module initialised: {options.EntityTypes.Count} entity types, {options.ObjectTypes.Count} object types, singletons {string.Join(", ", options.SingletonEntityTypes.Select(t => t.Name))}");

    host.StartConfiguration(module);
    // The repository is disposed when the try block ends. It serves both saves below.
    using var repository = host.CreateConfigurationRepositoryFromCurrentVersion();
    var settings = repository.GetSingletonEntity<SirenesSettings>();
    Console.WriteLine("Measure ranges:");
    foreach (var setting in settings.MeasureSettings)
    {
        Console.WriteLine($"  {setting.Quantity.Mnemonic}: {setting.Minimum} .. {setting.Maximum}");
    }

    var nkeSettings = repository.GetSingletonEntity<NkeGeneralSettings>();
    Console.WriteLine("NKE mappings:");
    foreach (var mapping in nkeSettings.MeasureSettings)
    {
        Console.WriteLine($"  {mapping.FileTagName} -> {mapping.Quantity.Mnemonic}");
    }

    // Both stations get this same Location instance.
    var location = new Location { Latitude = double.Parse(args[0], CultureInfo.InvariantCulture), Longitude = double.Parse(args[1], CultureInfo.InvariantCulture) };
    repository.Add(new IjinusSireneStation
    {
        Name = "Ijinus",
        Location = location,
        DataDirectory = args[2],
        ArchiveDirectory = Path.Combine(args[2], "archive"),
        DownloadConfigurationAndUpdate = true,
    });
    if (args.Length == 8)
    {
        repository.Add(new NkeSireneStation
        {
            Name = "NKE",
            Location = location,
            ServerAddress = args[3],
            ServerPort = int.Parse(args[4], CultureInfo.InvariantCulture),
            UserName = args[5],
            Password = args[6],
            StationIdentifier = args[7],
            DownloadConfigurationAndUpdate = true,
        });
    }

    // A ValidationException from this first save is printed to standard output and ends the run
    // with 1 before execution starts. Other exceptions go to the outer catch.
    try
    {
        repository.SaveChanges();
    }
    catch (ValidationException exception)
    {
        Console.WriteLine("Validation errors:");
        Console.WriteLine(exception.Message);
        return 1;
    }

    // The measures are read only after the save, so the list holds those that exist once the
    // stations are stored. It is reused after the tasks run to print their samples.
    var measures = host.Configuration.Entities.OfType<SirenesMeasure>().ToList();
    Console.WriteLine("Measures created:");
    foreach (var measure in measures)
    {
        Console.WriteLine($"  {measure.Parent.Name}: {measure.Name} ({measure.ValueTimeSeries.Quantity?.Mnemonic ?? "no quantity"}), validators {string.Join(", ", measure.ValueTimeSeries.Validators.Select(v => v.GetType().Name))}");
    }

    // As a user would: a qualification for Temperature, and both schedulers enabled.
    settings.MeasureSettings.Single(s => s.Quantity.Mnemonic == "Temperature").Qualification = new MeasureQualification
    {
        Ranks =
        {
            new MeasureQualificationRank { QualityRank = MeasureQualityRank.VeryGood, Rule = new MeasureQualificationBetweenRule { Minimum = 5, Maximum = 20 } },
            new MeasureQualificationRank { QualityRank = MeasureQualityRank.Average, Rule = new MeasureQualificationBetweenRule { Minimum = 20, Maximum = 25 } },
            new MeasureQualificationRank { QualityRank = MeasureQualityRank.VeryBad, Rule = new MeasureQualificationGreaterRule { Value = 25 } },
        },
    };
    nkeSettings.InfluxScheduler.Enable = true;
    var ijinusSettings = repository.GetSingletonEntity<IjinusGeneralSettings>();
    ijinusSettings.InfluxScheduler.Enable = true;
    repository.Update(settings);
    repository.Update(nkeSettings);
    // The second save stores the qualification and the scheduler flags before StartExecution, so
    // execution starts with them.
    repository.SaveChanges();

    host.StartExecution(module);
    Console.WriteLine($"Tasks registered: {string.Join(", ", host.Tasks.Tasks.Select(t => t.Name))}");
    foreach (var client in host.EntityStore.GetEntities<ClientSireneStation>())
    {
        Console.WriteLine($"Client station {client.Name} (hidden {client.IsHidden}): measures {string.Join(", ", client.Measures.Select(m => m.Name))}");
    }

    var geographic = host.Hierarchies.System.Find(StandardNodes.GeographicNodeId);
    Console.WriteLine($"Hierarchy under {geographic.Name}: {string.Join(", ", geographic.Children.Select(n => n.Name))}");

    // Each registered task runs once, in the order just printed.
    foreach (var task in host.Tasks.Tasks)
    {
        host.RunTask(task);
        Console.WriteLine($"Task run: {task.Name}");
    }

    foreach (var measure in measures)
    {
        Console.WriteLine($"{measure.Parent.Name} / {measure.Name}:");
        // Beside each value sample, only the indicator sample at exactly the same time is printed,
        // or "none" if there is no such sample.
        foreach (var sample in measure.ValueTimeSeries.DataSamples)
        {
            Console.WriteLine($"  {sample.Time:u} {sample.Value} {sample.Validity}, indicator {Print(measure.IndicatorTimeSeries, sample.Time)}");
        }
    }

    // For each station, both of its series are printed in full, with no time filter.
    foreach (var station in host.EntityStore.GetEntities<SireneStationBase>())
    {
        Console.WriteLine($"Station {station.Name}: indicator {Print(station.IndicatorTimeSeries)}, final invalidation {Print(station.FinalInvalidationTimeSeries)}");
    }

    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Error: {exception.Message}");
    return 1;
}

// With no time given, every sample is kept; with a time, only samples at exactly that time are
// kept. A missing sample prints as its time followed by "missing", and the kept samples are joined
// with "; ". For example, a value 3 and then a missing sample give "<time> 3; <time> missing", and
// no samples give "none".
static string Print(ScalarTimeSeries timeSeries, DateTime? time = null)
{
    var samples = timeSeries.DataSamples.Where(s => time == null || s.Time == time).Select(s => s.IsMissing ? $"{s.Time:u} missing" : $"{s.Time:u} {s.Value}").ToList();
    return samples.Count == 0 ? "none" : string.Join("; ", samples);
}
