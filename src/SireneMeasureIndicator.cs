namespace FendaVia.Influx.Sirenes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;

/// <summary>
/// Computes a measure's quality indicator: at each time, the rank of the percentile of the input
/// values in the window ending at that time, by the qualification of the input's quantity.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SireneMeasureIndicator))]
public class SireneMeasureIndicator : InstantComputeMethod<double>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SireneMeasureIndicator" /> class.
    /// </summary>
    public SireneMeasureIndicator()
    {
        this.InputTimeSeriesReference = new ScalarTimeSeriesReference();
        this.InputWindowPeriod = TimeSpan.FromDays(1);
    }

    /// <summary>
    /// Gets or sets the input time series.
    /// </summary>
    public ScalarTimeSeries InputTimeSeries
    {
        get => this.InputTimeSeriesReference.Instance;
        set => this.InputTimeSeriesReference.Instance = value;
    }

    /// <summary>
    /// Gets or sets the length of the window of input values read at each time.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public TimeSpan InputWindowPeriod { get; set; }

    /// <summary>   Gets or sets a reference of the input time series. </summary>
    [DataMember(Name = "InputTimeSeries")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(InputTimeSeries))]
    protected ScalarTimeSeriesReference InputTimeSeriesReference { get; set; }

    /// <inheritdoc />
    public override IEnumerable<ScalarTimeSeries> GetInputTimeSeries() => [this.InputTimeSeries];

    /// <summary>
    /// Missing when the window holds no value; None when the input's quantity has no setting or no
    /// qualification.
    /// </summary>
    public override DataSample<double> Compute(TimeSeriesInputsDataSamples inputs, DateTime time, IInstantComputeContext context)
    {
        DateTime start = time - this.InputWindowPeriod;
        List<double> values = this.InputTimeSeries.DataSamples
            .Where(s => s.IsNotMissing() && s.Time > start && s.Time <= time)
            .Select(s => s.Value)
            .OrderBy(v => v)
            .ToList();
        if (values.Count == 0)
        {
            return InfluxDataSampleHelper.CreateMissing<double>(time);
        }

        Quantity quantity = this.InputTimeSeries.Quantity;
        MeasureQualification qualification = quantity == null ? null : context.EntityStore.GetSingleton<SirenesSettings>().GetSetting(quantity)?.Qualification;
        if (qualification == null)
        {
            return InfluxDataSampleHelper.CreateRaw(time, (double)MeasureQualityRank.None);
        }

        // Linear interpolation between the two closest ranks, e.g. the 0.9 percentile of 1..11 is 10.
        double position = qualification.IndicatorPercentile * (values.Count - 1);
        int lower = (int)Math.Floor(position);
        int upper = Math.Min(lower + 1, values.Count - 1);
        double percentile = values[lower] + ((position - lower) * (values[upper] - values[lower]));
        return InfluxDataSampleHelper.CreateRaw(time, (double)qualification.CalculateRank(percentile));
    }
}
