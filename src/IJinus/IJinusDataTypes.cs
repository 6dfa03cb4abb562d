/*
 * Lists the data types an IJinus value can carry, numbered 0x0 to 0x2B in one unbroken run. Each
 * member is marked for data-contract serialization and tied to a display name looked up by key in
 * IJinusResources. In this document the type appears in IjinusFileType9, where GetDataTypes
 * returns an empty list of it and GetDataSamples takes one as a parameter.
 */
using System.Runtime.Serialization;
using FendaVia.Em2s;

namespace FendaVia.Influx.Sirenes.IJinus {

    /// <summary>
    /// With DataContract on the enum, the data-contract serializer writes a member by its name, not
    /// its number, so renaming a member breaks data already stored, and a value that matches no
    /// [EnumMember] member cannot be serialized at all.
    /// </summary>
    [DataContract(Namespace = Consts.DataContractNamespace)]
    public enum IJinusDataTypes
    {
        /// <summary>
        /// This key and the one for Char are string literals, unlike the nameof keys below, so the
        /// compiler does not check them and a resource renamed in IJinusResources would no longer
        /// match them.
        /// </summary>
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), "Bool")]
        Bool = 0x0,
        /// <summary>
        /// The key is the literal "Char", so IJinusResources must keep an entry with exactly that
        /// name.
        /// </summary>
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), "Char")]
        Char = 0x1,
        /// <summary>
        /// From here on, keys come from nameof, so renaming a resource property in IJinusResources
        /// makes the build fail here instead of leaving a stale key.
        /// </summary>
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Unsigned))]
        Unsigned = 0x2,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Signed))]
        Signed = 0x3,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Real))]
        Real = 0x4,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Vbat10))]
        Vbat10 = 0x5,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Vbat20))]
        Vbat20 = 0x6,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Vbat100))]
        Vbat100 = 0x7,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Current10))]
        Current10 = 0x8,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Current20))]
        Current20 = 0x9,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Current100))]
        Current100 = 0xA,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Tsys1))]
        Tsys1 = 0xB,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Temp10))]
        Temp10 = 0xC,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Temp16))]
        Temp16 = 0xD,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.HeightU))]
        HeightU = 0xE,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.HeightS))]
        HeightS = 0xF,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Mem))]
        Mem = 0x10,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.RSSIgsm))]
        RSSIgsm = 0x11,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.RSSIrf))]
        RSSIrf = 0x12,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Date))]
        Date = 0x13,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Overflow))]
        Overflow = 0x14,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.MbReg))]
        MbReg = 0x15,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Counter))]
        Counter = 0x16,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.CapDiff))]
        CapDiff = 0x17,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.DopplerSpeed))]
        DopplerSpeed = 0x18,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.DopplerQual))]
        DopplerQual = 0x19,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Conductivity))]
        Conductivity = 0x1A,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Salinity))]
        Salinity = 0x1B,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.OxSat))]
        OxSat = 0x1C,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.OxmgL))]
        OxmgL = 0x1D,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.pH))]
        pH = 0x1E,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Redox))]
        Redox = 0x1F,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.TurbFNU))]
        TurbFNU = 0x20,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.TurbTU))]
        TurbTU = 0x21,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.FlowRate))]
        FlowRate = 0x22,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Precipitation))]
        Precipitation = 0x23,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Distance))]
        Distance = 0x24,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Pressure))]
        Pressure = 0x25,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Concentration))]
        Concentration = 0x26,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Volumem3))]
        Volumem3 = 0x27,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Duration))]
        Duration = 0x28,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Humidity))]
        Humidity = 0x29,
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Weight))]
        Weight = 0x2A,
        /// <summary>
        /// This is the last member. Because the values run from 0 to 43 without a gap, casting any
        /// integer in that range gives a named member; a larger integer casts without error to an
        /// unnamed value, which Enum.IsDefined reports as false.
        /// </summary>
        [EnumMember]
        [LocalizableEnumMemberDisplayName(typeof(IJinusResources), nameof(IJinusResources.Wattage))]
        Wattage = 0x2B
    }
}
