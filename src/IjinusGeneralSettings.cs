/*
 * Defines the persisted settings entity for IJinus reading. It holds how far back history is read,
 * 30 days by default, and a required scheduler configuration, which the constructor creates with a
 * 15-day period so it is never null after construction.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IjinusGeneralSettings))]
public class IjinusGeneralSettings : InfluxSettingsEntity
{
    public IjinusGeneralSettings()
    {
        MaximumHistoryToRead = TimeSpan.FromDays(30);

        InfluxScheduler = new InfluxSchedulerConfiguration() { Period = new PeriodSpan(15, PeriodSpanUnit.Days) };
    }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MaximumHistoryToRead)),PositiveValue(false)]
    public TimeSpan MaximumHistoryToRead { get; set; }

    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Scheduler)), DataMember, ConfigurationPersistable, Required]
    public InfluxSchedulerConfiguration InfluxScheduler { get; set; }
}
