/*
 * Provides a time series source that names a file tag through the required FileTagName. Its
 * connector is null, so it supplies no data connector of its own.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.TimeSeries;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.NkeDataSource))]
public class NkeDataSource : InfluxTimeSeriesDataConnectorSource<double>
{
    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.FileTagName)), Required]
    public string? FileTagName { get; set; }

    protected override FendaVia.Em2s.DataConnector? DataConnectorCore => null;
}
