/*
 * Provides a time series source that tags a series with the IJinus data type it carries and
 * supplies no data connector of its own.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Sirenes.IJinus;
using FendaVia.Influx.TimeSeries;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IJinusDataSource))]
public class IJinusDataSource : InfluxTimeSeriesDataConnectorSource<double>
{
    public IJinusDataSource()
    {
        DataScale = 1;
        DataOffset = 0;        
    }

    /// <summary>
    /// IjinusSireneStation matches existing measures and raw series by this value, so one source
    /// exists per data type.
    /// </summary>
    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(IJinusResources),nameof(IJinusResources.DataId))]
    public IJinusDataTypes DataId { get; set; }

    /// <summary>
    /// Returns null, so this source supplies no data connector of its own.
    /// </summary>
    protected override DataConnector? DataConnectorCore => null;
}
