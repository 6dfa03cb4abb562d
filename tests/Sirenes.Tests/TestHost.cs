using System.Diagnostics;
using FendaVia.Em2s;
using FendaVia.Influx.Host;
using FendaVia.Influx.Sirenes;

// Tests share static state of the host (data folder, trace sources): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sirenes.Tests;

/// <summary>Starts the module on the host stand-in as the host does, up to the configuration start.</summary>
internal static class TestHost
{
    public static (InfluxHost Host, SirenesModule Module) StartConfiguration()
    {
        var host = new InfluxHost();
        var module = new SirenesModule();
        host.Initialize(module);
        host.Setup(module);
        host.StartConfiguration(module);
        return (host, module);
    }

    /// <summary>A new empty folder under the system temp folder.</summary>
    public static string CreateFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "sirenes-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The events that the module traces while <paramref name="run"/> runs.</summary>
    public static List<(TraceEventType Type, string Message)> CaptureTrace(Action run)
    {
        var recorder = new Recorder();
        TraceSource trace = TraceSourceExtensions.Create(typeof(SirenesModule).Namespace);
        trace.Listeners.Add(recorder);
        try
        {
            run();
        }
        finally
        {
            trace.Listeners.Remove(recorder);
        }

        return recorder.Events;
    }

    private sealed class Recorder : TraceListener
    {
        public List<(TraceEventType Type, string Message)> Events { get; } = [];

        public override void TraceEvent(TraceEventCache cache, string source, TraceEventType type, int id, string message) => Events.Add((type, message));

        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }
    }
}
