/*
 * Ranks measure quality in six levels, from None through VeryGood to VeryBad, each serialized by
 * name and given a localized display name. The type is marked Flags, yet its values run 0 to 5
 * rather than taking one bit each.
 */
using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Sirenes {

    /// <summary>
    /// Measure quality rank.
    /// </summary>
    [DataContract(Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.QualityRank))]
    [Flags]
    public enum MeasureQualityRank
    {
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.None))]
        None = 0x0,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.VeryGood))]
        VeryGood = 0x1,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.Good))]
        Good = 0x2,
        /// <summary>
        /// Under Flags, 3 carries the bits of VeryGood and Good, so Average.HasFlag(Good) is true.
        /// Likewise VeryBad, 5, holds the bits of VeryGood and Bad.
        /// </summary>
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.Average))]
        Average = 0x3,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.Bad))]
        Bad = 0x04,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(SirenesResources), nameof(SirenesResources.VeryBad))]
        VeryBad = 0x05
    }
}
