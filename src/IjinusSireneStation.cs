/*
 * Represents a sirene station fed by IJinus files found in a data directory. When it is saved with
 * DownloadConfigurationAndUpdate set, it reads the data types present in the newest matching
 * files. For each type not yet configured, it creates a measure under the station, made of a value
 * series and a computed indicator series. It also creates a raw data series in a folder beneath
 * the station, and gives both a quantity when one is known. Existing measures and raw series are
 * found by the DataId of their IJinusDataSource, so repeated saves add only the missing ones.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Sirenes.Ijinus;
using FendaVia.Influx.Sirenes.IJinus;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IjinusSireneStation))]
public class IjinusSireneStation : SireneStationBase
{
    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    public IjinusSireneStation()
    {
        // By default only files ending in .bin in DataDirectory are scanned.
        FilterName = "*.bin";
    }
    
    [DataMember(Name = nameof(DataDirectory)), ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.DataDirectory))]
    public string? DataDirectory { get; set; }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources),nameof(SirenesResources.FilterName))]
    public string? FilterName { get; set; }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.ArchiveDirectory))]
    public string? ArchiveDirectory { get; set; }

    /// <summary>
    /// When true, each save rescans DataDirectory; the save itself does not clear the flag.
    /// </summary>
    [DataMember, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.DownloadConfigurationAndUpdate))]
    public bool DownloadConfigurationAndUpdate { get; set; }
    
    [ExecutionPersistable]
    public string? LastProcessedFile { get; set; }

    protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
    {
        // The base save runs first, before any child entities are looked up or added.
        base.OnSaveInfluxEntity(context);

        if (DownloadConfigurationAndUpdate)
        {
            // variable y folder inicializada como raw data
            SirenesSettings settings = context.GetSingletonEntity<SirenesSettings>();
            // Existing measures are read once, before the loop. Measures created in the loop are
            // not in this array, but the data types are distinct, so each type is handled only
            // once.
            SirenesMeasure[] measures = context.GetChildren<SirenesMeasure>(Id);
            Folder? folder = context.GetChildren<Folder>(Id).FirstOrDefault();

            // The raw data folder is created only when the station has none, and it is added to
            // the repository before raw series are parented to it.
            if (folder is null)
            {
                folder = new();
                folder.Name = SirenesResources.RawData;
                folder.Parent = this;

                context.Repository.Add(folder);
            }
            List<ScalarTimeSeries> scalarTimeSeries = context.GetChildren<ScalarTimeSeries>(folder.Id).ToList();

            List<IJinusDataTypes> dataTypes = GetDataTypesFromCurrentDataDirectory();
            // If no matching file yields a data type, nothing is created.
            if (dataTypes.Count > 0)
            {
                #region crear measures
                foreach (IJinusDataTypes dataIdentifier in dataTypes)
                {
                    // A measure matches only if its value series has an IJinusDataSource with this
                    // DataId. Measures whose value series has any other source never match, so a
                    // new one is created beside them.
                    SirenesMeasure? measure = measures.FirstOrDefault(e => (e.ValueTimeSeries?.Source as IJinusDataSource)?.DataId == dataIdentifier);
                    // The quantity is looked up even when the measure exists, because the raw
                    // series below may still need it.
                    Quantity? quantity = GetQuantity(context, dataIdentifier);

                    if (measure is null)
                    {
                        // The name starts as the enum name and is replaced by the quantity name
                        // when one is found. For example, Temp10 and Temp16 both map to
                        // Temperature, so both measures end up with that quantity's name.
                        measure = new()
                        {
                            Name = dataIdentifier.ToString(),
                            Parent = this,
                            ValueTimeSeries = new ScalarTimeSeries(),
                            IndicatorTimeSeries = new ScalarTimeSeries { Name = SirenesResources.IndicatorTimeSeries },
                        };
                        measure.ValueTimeSeries.Name = SirenesResources.ValueTimeSeries;
                        measure.ValueTimeSeries.Source = new IJinusDataSource { DataId = dataIdentifier };
                        
                        if (quantity is not null)
                        {
                            measure.Name = quantity.Name;
                            measure.ValueTimeSeries.Quantity = quantity;
                        }
                        
                        // The indicator series is computed from the measure's own value series.
                        measure.IndicatorTimeSeries.ComputeMethod = new SireneMeasureIndicator { InputTimeSeries = measure.ValueTimeSeries! };

                        // Validators are appended from the singleton settings before the measure
                        // is added to the repository.
                        measure.AppendValidators(settings, this);
                        context.Repository.Add(measure);
                    }

                    // variables raw data
                    ScalarTimeSeries? scalarTimeSeriesForMeasure = scalarTimeSeries.FirstOrDefault(e => (e.Source as IJinusDataSource)?.DataId == dataIdentifier);
                    // The raw series is checked separately from the measure, so a type whose
                    // measure already exists still gets a raw series if it has none.
                    if (scalarTimeSeriesForMeasure is null)
                    {
                        scalarTimeSeriesForMeasure = new()
                        {
                            Name = dataIdentifier.ToString(),
                            Parent = folder,
                            Source = new IJinusDataSource() { DataId = dataIdentifier }
                        };

                        if (quantity is not null)
                        {
                            scalarTimeSeriesForMeasure.Name = quantity.Name;
                            scalarTimeSeriesForMeasure.Quantity = quantity;
                        }

                        context.Repository.Add(scalarTimeSeriesForMeasure);
                    }
                } 
                #endregion
            }
        }

    }

    /// <summary>
    /// Lists files in DataDirectory that match FilterName, keeps the ten newest by creation time,
    /// and merges the data types parsed from each. For example, with 25 matching files, only the 10
    /// newest are parsed, so a type that appears only in older files is not found.
    /// </summary>
    private List<IJinusDataTypes> GetDataTypesFromCurrentDataDirectory()
    {
        DirectoryInfo directory = new DirectoryInfo(DataDirectory!);


        IEnumerable<FileInfo> listFilesOrdenadaPorFecha = directory.GetFiles(FilterName!).OrderByDescending(f => f.CreationTime).Take(10);

        List<IJinusDataTypes> dataIdentifiers = new List<IJinusDataTypes>();

        foreach (FileInfo file in listFilesOrdenadaPorFecha)
        {
            dataIdentifiers.AddRange(IJinusParser.GetDataTypes(file.FullName));
        }

        // Distinct removes types that occur in several files and keeps each type's first-seen
        // order.
        return dataIdentifiers.Distinct().ToList();
    }

    /// <summary>
    /// Maps a data type to a quantity. Most types use standard quantities, while Salinity and OxSat
    /// are found by mnemonic among the quantity entities. SingleOrDefault returns null when no
    /// quantity has that mnemonic and throws when more than one does. Unmapped types return null,
    /// so their measure keeps the enum name and has no quantity. OxmgL and Concentration share the
    /// Concentration quantity.
    /// </summary>
    private static Quantity? GetQuantity(IInfluxEntitySaveChangesContext context, IJinusDataTypes dataType)
    {
        switch (dataType)
        {
            case IJinusDataTypes.Bool:
                return context.GetStandardQuantity(StandardQuantities.Bool);

            case IJinusDataTypes.Temp10:
            case IJinusDataTypes.Temp16:
                return context.GetStandardQuantity(StandardQuantities.Temperature);

            case IJinusDataTypes.Conductivity:
                return context.GetStandardQuantity(StandardQuantities.Conductivity);

            case IJinusDataTypes.Salinity:
                return context.GetEntities<Quantity>().SingleOrDefault(quantity => quantity.Mnemonic == "Salinity");
            case IJinusDataTypes.OxSat:
                return context.GetEntities<Quantity>().SingleOrDefault(quantity => quantity.Mnemonic == "OxygenSaturation");
            case IJinusDataTypes.OxmgL:
                return context.GetStandardQuantity(StandardQuantities.Concentration);

            case IJinusDataTypes.pH:
                return context.GetStandardQuantity(StandardQuantities.pH);
            case IJinusDataTypes.Redox:
                return context.GetStandardQuantity(StandardQuantities.RedOxPotential);
            case IJinusDataTypes.TurbFNU:
            case IJinusDataTypes.TurbTU:
                return context.GetStandardQuantity(StandardQuantities.Turbidity);

            case IJinusDataTypes.FlowRate:
                return context.GetStandardQuantity(StandardQuantities.VolumeFlowRate);
            case IJinusDataTypes.Precipitation:
                return context.GetStandardQuantity(StandardQuantities.Precipitation);
            case IJinusDataTypes.Pressure:
                return context.GetStandardQuantity(StandardQuantities.Pressure);
            case IJinusDataTypes.Concentration:
                return context.GetStandardQuantity(StandardQuantities.Concentration);
            case IJinusDataTypes.Volumem3:
                return context.GetStandardQuantity(StandardQuantities.VolumeCapacitance);
            case IJinusDataTypes.HeightU:
            case IJinusDataTypes.HeightS:
                return context.GetStandardQuantity(StandardQuantities.Height);

            default:
                return null;
        }
    }
}
