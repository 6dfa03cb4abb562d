namespace FendaVia.Influx.Sirenes;

using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

/// <summary>
/// Defines the settings for the Sirene application.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesSettings))]
public class SirenesSettings : InfluxSettingsEntity
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SirenesSettings" /> class.
    /// </summary>
    public SirenesSettings()
    {
        this.MeasureSettings = [];
    }

    /// <summary>
    /// Gets the measures settings.
    /// </summary>
    /// <value>The measures settings.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public Collection<SirenesMeasureSetting> MeasureSettings { get; set; }

    /// <summary>
    /// Gets the setting associated to the specified quantity.
    /// </summary>
    /// <param name="quantity">The quantity.</param>
    /// <returns>The setting for <paramref name="quantity"/>.</returns>
    public SirenesMeasureSetting GetSetting(Quantity quantity)
    {
        // Matches by quantity identifier. This throws when quantity is null, or when two settings
        // share the same quantity.
        return this.MeasureSettings.SingleOrDefault(q => q.QuantityId == quantity.Id);
    }

    /// <summary>
    /// Adds default minimum and maximum ranges for known quantities missing from the settings, and
    /// saves only when something was added; existing ranges are never overwritten.
    /// </summary>
    internal void CompleteDefaultSettings(IConfigurationRepository repository, IServiceProvider serviceProvider)
    {
        int previousCount = this.MeasureSettings.Count;
        EntitySaveChangesContext context = new(serviceProvider, repository);
        // The arguments are the mnemonic, the minimum and the maximum; for example, Temperature
        // accepts values from 5 to 30 inclusive.
        this.AppendQuantitySettings(context, "Depth", 30, 100);
        this.AppendQuantitySettings(context, "OxygenSaturation", 30, 100);
        this.AppendQuantitySettings(context, "Temperature", 5, 30);
        this.AppendQuantitySettings(context, "Conductivity", 0, 1000);
        // The mnemonic is looked up with exact, case-sensitive equality: pH is stored as "PH".
        this.AppendQuantitySettings(context, "PH", 4, 9);
        this.AppendQuantitySettings(context, "Phycocyanin", 0, 1000);
        this.AppendQuantitySettings(context, "Turbidity", 0, 10000);
        this.AppendQuantitySettings(context, "Salinity", 0, 20);
        if (previousCount != this.MeasureSettings.Count)
        {
            repository.Update(this);
            repository.SaveChanges();
        }
    }

    /// <summary>
    /// Skips the quantity when no entity has the mnemonic, or when a setting for its identifier
    /// already exists.
    /// </summary>
    private void AppendQuantitySettings(IEntitySavingContext context, string quantityCode, double minimumValue, double maximumValue)
    {
        var quantity = context.GetEntities<Quantity>().SingleOrDefault(d => d.Mnemonic == quantityCode);
        if (quantity != null && this.MeasureSettings.FirstOrDefault(m => m.QuantityId == quantity.Id) == null)
        {
            this.MeasureSettings.Add(new()
            {
                Quantity = quantity,
                Minimum = minimumValue,
                Maximum = maximumValue,
            });
        }
    }
}
