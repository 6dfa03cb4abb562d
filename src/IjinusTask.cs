/*
 * Imports data files for every IjinusSireneStation in the entity store. Execute walks the stations
 * with progress reporting and shares one dispatcher named "Ijinus" across all of them.
 * ProcessStation gathers the station's IJinus data sources and parses each matching file once per
 * source. It then saves the scaled samples, hands them to the dispatcher, and archives or deletes
 * the file. A failure on one station is logged and the loop moves on, but cancellation propagates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Sirenes.Ijinus;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Sirenes
{
    public class IjinusTask : ITask
    {
        #region Constructors

        public IjinusTask()
        {
        }

        #endregion

        #region Private fields

        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        #endregion

        #region ITask members

        public void Execute(IInfluxTaskExecutionContext context)
        {
            var ijinusSireneStations = context.EntityStore.Entities.OfType<IjinusSireneStation>().ToList();
            using var dispatcher = context.ComputeDispatcherFactory.Create("Ijinus");
            int i = 0;
            foreach (var station in ijinusSireneStations)
            {
                // Progress is reported before the station is processed, so with 3 stations the
                // reported indexes are 0, 1 and 2.
                context.Progress.ReportProgress(i++, ijinusSireneStations.Count, station.Name);
                TraceSource.TraceVerbose(StringHelper.FormatCurrentCulture(SirenesResources.ProcessingIjinusStation, station.Name));

                // Errors other than cancellation are traced and swallowed so one bad station does
                // not stop the rest; OperationCanceledException escapes and ends the whole task.
                try
                {
                    ProcessStation(context, dispatcher, station);
                }
                catch (Exception exc) when (exc is not OperationCanceledException)
                {
                    TraceSource.TraceError(StringHelper.FormatCurrentCulture("{0} {1}", SirenesResources.ErrorProcessing, station.Name));
                    TraceSource.TraceException(exc);
                }
            }
        }

        private void ProcessStation(IInfluxTaskExecutionContext context, IComputeDispatcher dispatcher, IjinusSireneStation station)
        {
            // Sources come from two places: measures whose direct parent is this station, and
            // scalar time series found below the station. The union drops duplicates so each
            // source reads a file once.
            var storeIjinusDataSources = context.EntityStore.Entities
                                                .OfType<SirenesMeasure>()
                                                .Where(e => e.Parent == station)
                                                .Select(m => m.ValueTimeSeries.Source).ToList()
                                                .OfType<IJinusDataSource>();

            var stationIjinusDataSources = context.EntityStore.Entities
                .FindDescendant<ScalarTimeSeries>(station).Select(m => m.Source)
                .ToList()
                .OfType<IJinusDataSource>()
                .Union(storeIjinusDataSources)
                .ToList()
                .Distinct()
                .ToList();

            DirectoryInfo source = new DirectoryInfo(station.DataDirectory);

            // Files are taken from DataDirectory using FilterName as the search pattern;
            // cancellation is checked per file, before any data from it is saved.
            foreach (var fileInfo in source.GetFiles(station.FilterName))
            {
                var fileName = fileInfo.FullName;
                context.CancellationToken.ThrowIfCancellationRequested();
                TraceSource.TraceVerbose(fileName);

                foreach (var ijinusDataSource in stationIjinusDataSources.Distinct())
                {
                    var dataSamples = IJinusParser.GetDataSamples(fileName, ijinusDataSource.DataId).ToList();
                    ijinusDataSource.ScaleAndSaveDataSamples(dataSamples, DateTimeHelper.UtcMaxValueInSeconds);

                    dispatcher.AppendObservedCompute(dataSamples, ijinusDataSource.TimeSeries);
                }

                // Delete the file or move them
                if (!string.IsNullOrEmpty(station.ArchiveDirectory))
                {
                    PathHelper.CreateDirectoriesIfNotExists(station.ArchiveDirectory);
                    var targetFileName = Path.Combine(station.ArchiveDirectory, Path.GetFileName(fileName));
                    PathHelper.DeleteFileIfExists(targetFileName);
                    File.Move(fileName, targetFileName);
                }
                else
                {
                    File.Delete(fileName);
                }
            }
        }

        #endregion
    }
}
