/*
 * Defines a qualification rule that accepts values in the closed interval from Minimum to Maximum.
 * Both bounds are inclusive, so 0..10 accepts 0 and 10. If Minimum exceeds Maximum, no value
 * passes, and NaN never passes.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MeasureQualificationBetweenRule))]
public class MeasureQualificationBetweenRule : MeasureQualificationRule
{
    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Minimum))]
    public double Minimum { get; set; }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Maximum))]
    public double Maximum { get; set; }

    public override bool IsVerified(double value) => value >= Minimum && value <= Maximum;
}
