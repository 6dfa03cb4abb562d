namespace FendaVia.Influx.Sirenes;

using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

/// <summary>
/// Defines the NKE measure mapping settings.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[Em2s.LocalizableDisplayName(typeof(SirenesResources), nameof(NkeGeneralSettingsMeasureMapping))]
public class NkeGeneralSettingsMeasureMapping
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NkeGeneralSettingsMeasureMapping" /> class.
    /// </summary>
    public NkeGeneralSettingsMeasureMapping()
    {
        // The reference must exist before Quantity or QuantityId is read, because both go through
        // it.
        this.QuantityReference = new();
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
    /// Gets or sets the name of the file tag.
    /// </summary>
    /// <value>The name of the file tag.</value>
    [DataMember]
    [ConfigurationPersistable]
    [Em2s.LocalizableDisplayName(typeof(SirenesResources))]
    [Required]
    public string FileTagName { get; set; }

    /// <summary>
    /// Serialized under the name "Quantity", so the stored reference and not the Quantity instance
    /// is what persists; QuantityId reads its identifier.
    /// </summary>
    [DataMember(Name = "Quantity")]
    [ConfigurationPersistable]
    [Em2s.LocalizableDisplayName(typeof(SirenesResources), nameof(Quantity))]
    protected EntityReference<Quantity> QuantityReference { get; set; }
}
