/*
 * Holds the NKE import settings: how far back to read history, the scheduler period, and a list
 * that maps file tag names to quantities. CompleteDefaultSettings seeds that list with one mapping
 * for each known tag whose quantity exists in the repository. It persists the settings only when
 * at least one mapping was added.
 */
namespace FendaVia.Influx.Sirenes;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;

/// <summary>
/// Defines the NKE sirene general settings.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(NkeGeneralSettings))]
public class NkeGeneralSettings : InfluxSettingsEntity
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NkeGeneralSettings" /> class.
    /// </summary>
    public NkeGeneralSettings()
    {
        // Defaults to thirty days of history.
        this.MaximumHistoryToRead = TimeSpan.FromDays(30);
        // Defaults the scheduler to run every 15 minutes.
        this.InfluxScheduler = new() { Period = new(15, PeriodSpanUnit.Minutes) };
        this.MeasureSettings = [];
    }

    /// <summary>
    /// Gets or sets the maximum history to read.
    /// </summary>
    /// <value>This time's length.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    [PositiveValue(false)]
    public TimeSpan MaximumHistoryToRead { get; set; }

    /// <summary>
    /// Gets or sets the time step value.
    /// </summary>
    /// <value>The time step value.</value>
    [LocalizableDisplayName(typeof(SirenesResources), "Scheduler")]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

    /// <summary>
    /// Gets the measures mapping settings.
    /// </summary>
    /// <value>The measures settings.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public Collection<NkeGeneralSettingsMeasureMapping> MeasureSettings { get; set; }

    internal void CompleteDefaultSettings(IConfigurationRepository repository, IConfigurationApplication application)
    {
        // The count is compared after the appends to decide whether anything needs saving.
        int previousCount = this.MeasureSettings.Count;
        EntitySaveChangesContext context = new(application, repository);
        // Mappings are appended in this order. A lookup that takes the first entry whose tag name
        // is a prefix of a file tag therefore depends on this order.
        this.AppendQuantity(context, "Profondeur", "Depth");
        this.AppendQuantity(context, "Conductivité", "Conductivity");
        this.AppendQuantity(context, "Turbidité", "Turbidity");
        this.AppendQuantity(context, "Salinité", "Salinity");
        this.AppendQuantity(context, "Phycocyanine", "Phycocyanin");
        this.AppendQuantity(context, "Oxygé", "OxygenSaturation");
        this.AppendQuantity(context, "Temp", "Temperature");
        this.AppendQuantity(context, "pH", "PH");

        // Saves only when a mapping was added, so calling this again on complete settings writes
        // nothing.
        if (previousCount != this.MeasureSettings.Count)
        {
            repository.Update(this);
            repository.SaveChanges();
        }
    }

    private void AppendQuantity(IEntitySavingContext context, string fileTagName, string quantityCode)
    {
        // A quantity with this mnemonic that is not in the repository skips the mapping, and two
        // quantities sharing it make SingleOrDefault throw.
        var quantity = context.GetEntities<Quantity>().SingleOrDefault(quantity => quantity.Mnemonic == quantityCode);
        // An existing mapping with the same tag name is kept unchanged, even if it points to
        // another quantity.
        if (quantity != null && this.MeasureSettings.FirstOrDefault(m => m.FileTagName == fileTagName) == null)
        {
            this.MeasureSettings.Add(new()
            {
                FileTagName = fileTagName,
                Quantity = quantity,
            });
        }
    }
}
