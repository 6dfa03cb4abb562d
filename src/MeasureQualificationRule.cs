/*
 * Defines the base for qualification rules. Each subclass decides whether a value passes, and
 * CalculateRank tests the rules in rank order.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Name = nameof(MeasureQualificationRule), Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MeasureQualificationRule))]
public abstract class MeasureQualificationRule
{
    public abstract bool IsVerified(double value);
}
