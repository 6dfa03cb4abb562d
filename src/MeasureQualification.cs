/*
 * Configures how a measure's values are graded. It holds an ordered list of ranks, each pairing a
 * rule with a quality rank, plus an indicator percentile that defaults to 0.9 and must lie between
 * 0 and 1.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.MeasureQualification))]
public class MeasureQualification
{
    public MeasureQualification()
    {
        IndicatorPercentile = 0.9;

        Ranks = new Collection<MeasureQualificationRank>();
    }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IndicatorPercentile)), Range(0, 1)]
    public double IndicatorPercentile { get; set; }

    [DataMember, ConfigurationPersistable, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Ranks))]
    public Collection<MeasureQualificationRank> Ranks { get; set; }

    /// <summary>
    /// The first rank whose rule accepts the value wins, so the order of Ranks matters. Ranks with
    /// a null rule are skipped, and if none matches the result is None. For example, with ranks
    /// [Lower ≤5 → A, Between 0..10 → B], the value 3 gets A even though both rules accept it.
    /// </summary>
    public MeasureQualityRank CalculateRank(double value)
    {
        foreach (MeasureQualificationRank rank in Ranks.Where(r => r.Rule != null))
        {
            if (rank.Rule!.IsVerified(value))
                return rank.QualityRank;
        }

        return MeasureQualityRank.None;
    }
}
