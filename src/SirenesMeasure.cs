namespace FendaVia.Influx.Sirenes;

using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

/// <summary>
/// Defines a measure of the sirene station.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesMeasure))]
public class SirenesMeasure : InfluxEntity
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SirenesMeasure" /> class.
    /// </summary>
    public SirenesMeasure()
    {
        // Both references are created up front so the series properties can be read and assigned
        // through them.
        this.IndicatorTimeSeriesReference = new ScalarTimeSeriesReference(true);
        this.ValueTimeSeriesReference = new ScalarTimeSeriesReference(true);
    }

    /// <summary>
    /// Gets or sets the value time series.
    /// </summary>
    public ScalarTimeSeries ValueTimeSeries
    {
        get => this.ValueTimeSeriesReference.Instance;
        set => this.ValueTimeSeriesReference.Instance = value;
    }

    /// <summary>
    /// Gets or sets the indicator time series.
    /// </summary>
    public ScalarTimeSeries IndicatorTimeSeries
    {
        get => this.IndicatorTimeSeriesReference.Instance;
        set => this.IndicatorTimeSeriesReference.Instance = value;
    }

    /// <summary>   Gets or sets a reference of the value time series. </summary>
    [DataMember(Name = "ValueTimeSeries")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(ValueTimeSeries))]
    protected ScalarTimeSeriesReference ValueTimeSeriesReference { get; set; }

    /// <summary>   Gets or sets a reference of the indicator time series. </summary>
    [DataMember(Name = "IndicatorTimeSeries")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(IndicatorTimeSeries))]
    protected ScalarTimeSeriesReference IndicatorTimeSeriesReference { get; set; }

    /// <summary>
    /// Adds the default range validator only when the value series has neither it nor a min/max
    /// validator and a measure setting exists for its quantity. A fault validator is also added
    /// once per value series.
    /// </summary>
    internal void AppendValidators(SirenesSettings settings, SireneStationBase station)
    {
        var minMaxValidator = this.ValueTimeSeries?.Validators.OfType<ScalarMinMaxValidator>().FirstOrDefault();
        var defaultValidator = this.ValueTimeSeries?.Validators.OfType<SirenesDefaultValidator>().FirstOrDefault();
        if (this.ValueTimeSeries != null && defaultValidator == null && minMaxValidator == null && settings.MeasureSettings.FirstOrDefault(m => m.QuantityId == this.ValueTimeSeries.QuantityId) != null)
        {
            defaultValidator = new();
            this.ValueTimeSeries.Validators.Add(defaultValidator);
        }

        if (this.ValueTimeSeries != null && !this.ValueTimeSeries.Validators.OfType<ScalarFaultValidator>().Any())
        {
            // Each fault raised on this series writes the value 1 into the station's final
            // invalidation series.
            FaultIndicator indicator = new()
            {
                TimeSeries = station.FinalInvalidationTimeSeries,
                ValidityResult = ValidityResult.AllAlwaysFault,
                Value = 1,
            };

            ScalarFaultValidator validator = new();
            validator.FaultIndicators.Add(indicator);
            this.ValueTimeSeries.Validators.Add(validator);
        }
    }

    /// <summary>
    /// Called when the object validation occurs.
    /// </summary>
    /// <param name="context">The validation context.</param>
    protected override void OnValidate(IObjectValidationContext context)
    {
        base.OnValidate(context);
        context.CheckEntityReferenceIsNotNull(this, this.ValueTimeSeriesReference);
    }

    /// <summary>
    /// Called when this entity is being save by the influx context.
    /// </summary>
    /// <param name="context">The influx entity save context.</param>
    protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
    {
        base.OnSaveInfluxEntity(context);
        // Validators are re-checked on every save; the type checks keep them from being added
        // twice.
        this.AppendValidators(context.GetSingletonEntity<SirenesSettings>(), context.Repository.GetParent<SireneStationBase>(this));
        if (this.ValueTimeSeries != null)
        {
            // The value series name always follows the measure name, so renaming the measure
            // renames the series on the next save.
            this.ValueTimeSeries.Name = this.Name;
        }

        // An indicator series is created only when a value series exists to feed it.
        if (this.IndicatorTimeSeries == null && this.ValueTimeSeries != null)
        {
            this.IndicatorTimeSeries = new ScalarTimeSeries
            {
                Name = SirenesResources.IndicatorTimeSeries,
            };
        }

        // An indicator series without a compute method gets one that reads the current value
        // series.
        if (this.IndicatorTimeSeries != null && this.IndicatorTimeSeries.ComputeMethod == null)
        {
            SireneMeasureIndicator computeMethod = new()
            {
                InputTimeSeries = this.ValueTimeSeries,
            };

            this.IndicatorTimeSeries.ComputeMethod = computeMethod;
        }
    }

    /// <summary>
    /// Called when simulation is initializing.
    /// </summary>
    /// <param name="context">The simulation initialization context.</param>
    protected override void OnInitializeSimulation(SimulationInitializationContext context)
    {
        base.OnInitializeSimulation(context);
    }
}
