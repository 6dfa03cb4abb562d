/*
 * Runs the NKE import in three steps. First it downloads mail attachments for every station, then
 * it parses the files in the process directory and feeds their samples into each station's NKE
 * data sources and a compute dispatcher, and finally it empties the process directory. The
 * download phase logs each station's exception and carries on with the next station, while the
 * processing phase catches nothing. Files are tied to a station by their name, not by the folder
 * they were downloaded into.
 */
namespace FendaVia.Influx.Sirenes
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    using Lordetro.Em2s.Application.TimeSeries;

    using FendaVia.Em2s;
    using FendaVia.Em2s.TimeSeries;

    using FendaVia.Influx;
    using FendaVia.Influx.Execution;
    using FendaVia.Influx.Sirenes.Execution;

    using Entities;

    public class NkeTask : ITask
    {
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        public void Execute(IInfluxTaskExecutionContext context)
        {
            TaskProgress taskProgressDownload = context.Progress.CreateSubTask(SirenesResources.Download, 1);
            TaskProgress taskProgressProcess = context.Progress.CreateSubTask(SirenesResources.ProcessData, 1);

            var popDriver = context.ServiceProvider.GetService<INkePopDriver>();

            // Single throws unless exactly one NkeGeneralSettings entity exists, so the task fails
            // before any download when it is missing or duplicated.
            NkeGeneralSettings settings = context.EntityStore.Entities.OfType<NkeGeneralSettings>().Single();
            List<NkeSireneStation> stations = context.EntityStore.Entities.OfType<NkeSireneStation>().ToList();

            int index = 0;

            foreach (NkeSireneStation station in stations)
            {
                try
                {
                    taskProgressDownload.ReportProgress(index++, stations.Count, station.Name);
                    
                    popDriver.DownloadAttachments(settings, station);
                }
                catch (Exception ex)
                {
                    TraceSource.TraceError("{0} {1}".FormatCurrentCulture(SirenesResources.ErrorProcessing, station.Name));
                    TraceSource.TraceException(ex);
                }
            }

            taskProgressDownload.ReportEnd();

            // One dispatcher named "Nke" is shared by all stations and disposed after the last one
            // is processed.
            using (var dispatcher = context.ComputeDispatcherFactory.Create("Nke"))
            {
                index = 0;

                foreach (NkeSireneStation station in stations)
                {
                    taskProgressProcess.ReportProgress(index++, stations.Count, station.Name);

                    ProcessStationData(context, dispatcher, station);
                }
            }

            taskProgressProcess.ReportEnd();

            // Every file left in the process directory is deleted, including files that matched no
            // station, so nothing carries over to the next run; the per-account attachment folders
            // are left as they are.
            string[] files = Directory.GetFiles(NkeEnvironment.ProcessDirectory);
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        private static void ProcessStationData(IInfluxTaskExecutionContext context, IComputeDispatcher computeDispatcher, NkeSireneStation station)
        {
            // Sources behind the ValueTimeSeries of the SirenesMeasure entities whose Parent is
            // this station.
            List<NkeDataSource> indicatorSources = context.EntityStore.Entities.OfType<SirenesMeasure>()
                .Where(e => e.Parent == station)
                .Select(m => m.ValueTimeSeries.Source)
                .OfType<NkeDataSource>()
                .ToList();

            // NKE sources of all scalar series under the station, minus those already in
            // indicatorSources, so a source sits in at most one list and receives each sample set
            // once.
            List<NkeDataSource> indicatorAndMeasureSources = context.EntityStore.FindDescendant<ScalarTimeSeries>(station)
                .Select(ts => ts.Source)
                .OfType<NkeDataSource>()
                .Except(indicatorSources)
                .ToList();

            DirectoryInfo directoryInfo = new DirectoryInfo(NkeEnvironment.ProcessDirectory);

            FileInfo[] files = directoryInfo.GetFiles("*.txt");

            foreach (FileInfo fileInfo in files)
            {
                // A matching name looks like "acct#mesures_x_S01_1.txt". The '#' split gives two
                // parts, and the '_' split of the second gives ["mesures","x","S01","1.txt"],
                // whose third item S01 must equal the station identifier, ignoring case.
                if (fileInfo.Name.Contains("mesures"))
                {
                    string[] fileParts = fileInfo.Name.Split('#');

                    if (fileParts.Length == 2)
                    {
                        string[] nameParts = fileParts[1].Split('_');

                        if (nameParts.Length > 3 && nameParts[2].Equals(station.StationIdentifier, StringComparison.OrdinalIgnoreCase))
                        {
                            TraceSource.TraceVerbose(SirenesResources.ProcessingFile.FormatCurrentCulture(fileInfo.Name));

                            // Processing the files
                            foreach (NkeMeasure data in NkeParser.GetMeasureData(fileInfo.FullName, station.SystemTimeZone))
                            {
                                var currentStationIndicatorSource = indicatorSources.FirstOrDefault((s) => s.FileTagName == data.FileTagName);

                                if (currentStationIndicatorSource != null)
                                {
                                    // Each list gets its own duplicated samples, so the two
                                    // sources never share sample objects while scaling and saving.
                                    var dataSamples = data.DataSamples.Select(d => d.Duplicate()).ToList();
                                    currentStationIndicatorSource.ScaleAndSaveDataSamples(dataSamples, DateTimeHelper.UtcMaxValueInSeconds);
                                    computeDispatcher.AppendObservedCompute(dataSamples, currentStationIndicatorSource.TimeSeries);
                                }

                                var currentStationMeasureSource = indicatorAndMeasureSources.FirstOrDefault((s) => s.FileTagName == data.FileTagName);

                                if (currentStationMeasureSource != null)
                                {
                                    var dataSamples = data.DataSamples.Select(d => d.Duplicate()).ToList();
                                    currentStationMeasureSource.ScaleAndSaveDataSamples(dataSamples, DateTimeHelper.UtcMaxValueInSeconds);
                                    computeDispatcher.AppendObservedCompute(dataSamples, currentStationMeasureSource.TimeSeries);
                                }
                            }

                            // A matched file is deleted once parsed, so later stations in the loop
                            // do not see it.
                            File.Delete(fileInfo.FullName);
                        }
                    }
                }
            }

        }
    }
}
