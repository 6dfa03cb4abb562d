namespace FendaVia.Influx.Sirenes;

using System;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

/// <summary>
/// Defines the Sirene measure settings.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesMeasureSetting))]
public class SirenesMeasureSetting
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SirenesMeasureSetting" /> class.
    /// </summary>
    public SirenesMeasureSetting()
    {
        // The reference must exist before Quantity or QuantityId is read.
        this.QuantityReference = new();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SirenesMeasureSetting" /> class.
    /// </summary>
    /// <param name="quantity">   The quantity. </param>
    /// <param name="minimum">    The minimum value. </param>
    /// <param name="maximum">    The maximum value. </param>
    public SirenesMeasureSetting(Quantity quantity, double minimum, double maximum)
        : this()
    {
        this.Quantity = quantity;
        this.Minimum = minimum;
        this.Maximum = maximum;
    }

    /// <summary>
    /// Gets or sets the quantity.
    /// </summary>
    /// <value>The quantity.</value>
    public Quantity Quantity
    {
        get => this.QuantityReference.Instance;
        set => this.QuantityReference.Instance = value;
    }

    /// <summary>
    /// Gets the quantity identifier.
    /// </summary>
    /// <value>The quantity identifier.</value>
    public Guid? QuantityId => this.QuantityReference.Id;

    /// <summary>
    /// Gets or sets the minimum value.
    /// </summary>
    /// <value>The minimum value.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public double Minimum { get; set; }

    /// <summary>
    /// Gets or sets the maximum value.
    /// </summary>
    /// <value>The maximum value.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public double Maximum { get; set; }

    /// <summary>
    /// Gets or sets the quantity qualification.
    /// </summary>
    /// <value>The quantity qualification.</value>
    [DataMember(Name = "Qualification")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public MeasureQualification Qualification { get; set; }

    /// <summary>
    /// Serialized under the name "Quantity"; the stored reference and not the instance is what
    /// persists.
    /// </summary>
    [DataMember(Name = "Quantity")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(Quantity))]
    protected EntityReference<Quantity> QuantityReference { get; set; }
}
