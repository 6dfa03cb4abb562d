namespace FendaVia.Influx.Sirenes;

using System;
using FendaVia.Em2s.TimeSeries;
using System.Runtime.Serialization;
using FendaVia.Em2s;

/// <summary>
/// Defines a time series validator that check if a value fit the quantity min and max values.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesDefaultValidator))]
public class SirenesDefaultValidator : ValidatorBase<double>
{
    /// <summary>
    /// Stays null until Initialize is called, and a null setting accepts every sample.
    /// </summary>
    private SirenesMeasureSetting setting;

    /// <summary>
    /// Initializes a new instance of the <see cref="SirenesDefaultValidator" /> class.
    /// </summary>
    public SirenesDefaultValidator()
    {
    }

    internal void Initialize(SirenesMeasureSetting setting)
    {
        this.setting = setting;
    }

    /// <summary>
    /// Performs validation for the specified data sample.
    /// </summary>
    /// <param name="dataSample">Input data sample.</param>
    /// <param name="forecastTime">Current data forecast time line.</param>
    /// <returns>
    /// True if data sample lies within the setting's range; otherwise, false.
    /// </returns>
    protected override bool OnValidate(DataSample<double> dataSample, DateTime forecastTime)
    {
        if (this.setting != null)
        {
            // Both bounds are inclusive: with Minimum 4 and Maximum 9, the values 4 and 9 pass and
            // 9.01 fails.
            if (dataSample.Value < this.setting.Minimum)
            {
                return false;
            }

            if (dataSample.Value > this.setting.Maximum)
            {
                return false;
            }
        }

        return true;
    }
}
