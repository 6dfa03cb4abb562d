/*
 * Pairs a qualification rule with the quality rank it grants. The rule is marked required, but it
 * can still be null at run time, and CalculateRank skips such ranks.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MeasureQualificationRank))]
public class MeasureQualificationRank
{
    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.QualityRank))]
    public MeasureQualityRank QualityRank { get; set; }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Rule)), Required]
    public MeasureQualificationRule? Rule { get; set; }
}
