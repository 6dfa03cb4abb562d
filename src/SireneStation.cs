using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Sirenes;

/// <summary>
/// Defines a sirene station.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SireneStation))]
public class SireneStation : SireneStationBase
{
}
