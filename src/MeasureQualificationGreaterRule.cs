/*
 * Defines a qualification rule that accepts values at or above Value. The bound is inclusive, so
 * with Value 5 the input 5 passes, and NaN never passes.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MeasureQualificationGreaterRule))]
public class MeasureQualificationGreaterRule : MeasureQualificationRule
{
    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Value))]
    public double Value { get; set; }

    public override bool IsVerified(double value) => value >= Value;
}
