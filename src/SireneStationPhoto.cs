/*
 * Serializable entity that carries a station photo as raw bytes; it is persisted with the
 * configuration and referenced by SireneStationBase through its photo reference.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Sirenes
{
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.SireneStationPhoto))]
    public class SireneStationPhoto : InfluxEntity
    {
        #region Constructors

        public SireneStationPhoto()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Raw image bytes, stored as given; no format or size is checked here.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Photo))]
        public byte[] Photo { get; set; }

        #endregion
    }
}
