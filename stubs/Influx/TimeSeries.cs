// Stand-in of the Influx host platform: time series kept in memory, their samples, sources, validators and compute methods.
using System.Collections.ObjectModel;
using FendaVia.Influx;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Em2s.TimeSeries
{
    public enum DataSampleValidity
    {
        Valid,
        Invalid,
    }

    public readonly record struct DataSampleQuality(bool IsEstimated)
    {
        public DataSampleQuality WithEstimated(bool estimated) => new(estimated);
    }

    public class DataSample<T>
    {
        public DataSample(DateTime time, T value, bool isMissing, DataSampleValidity validity, DataSampleQuality quality)
        {
            Time = time;
            Value = value;
            IsMissing = isMissing;
            Validity = validity;
            Quality = quality;
        }

        public DateTime Time { get; }

        public T Value { get; set; }

        public bool IsMissing { get; }

        public DataSampleValidity Validity { get; set; }

        public DataSampleQuality Quality { get; }

        public DataSample<T> Duplicate() => (DataSample<T>)MemberwiseClone();
    }

    public static class DataSampleExtensions
    {
        public static bool IsNotMissing<T>(this DataSample<T> sample) => sample is { IsMissing: false };

        /// <summary>Invalid when any given sample is invalid; null entries are skipped.</summary>
        public static DataSampleValidity GetMergedValidity<T>(this IEnumerable<DataSample<T>> samples) =>
            samples.Any(s => s?.Validity == DataSampleValidity.Invalid) ? DataSampleValidity.Invalid : DataSampleValidity.Valid;

        /// <summary>Estimated when any given sample is estimated; null entries are skipped.</summary>
        public static DataSampleQuality ComputeDefaultDataSampleQualityMethod<T>(this IEnumerable<DataSample<T>> samples) =>
            new(samples.Any(s => s?.Quality.IsEstimated == true));
    }

    public class ScalarTimeSeries : EntityBase
    {
        private readonly SortedList<DateTime, DataSample<double>> samples = new();
        private TimeSeriesSource source;

        public ScalarTimeSeries()
        {
        }

        public ScalarTimeSeries(InstantComputeMethod<double> computeMethod)
        {
            ComputeMethod = computeMethod;
        }

        public TimeSeriesSource Source
        {
            get => source;
            set
            {
                source = value;
                if (value != null)
                {
                    value.TimeSeries = this;
                }
            }
        }

        public InstantComputeMethod<double> ComputeMethod { get; set; }

        public Quantity Quantity { get; set; }

        public Guid? QuantityId => Quantity?.Id;

        public Collection<TimeSeriesValidator> Validators { get; } = new();

        public bool IsDisabled { get; set; }

        /// <summary>The stored samples, in time order.</summary>
        public IList<DataSample<double>> DataSamples => samples.Values;

        /// <summary>Stores the sample, replacing the one at the same time.</summary>
        public void SetDataSample(DataSample<double> sample) => samples[sample.Time] = sample;
    }

    public class ScalarTimeSeriesReference : EntityReference<ScalarTimeSeries>
    {
        public ScalarTimeSeriesReference()
        {
        }

        public ScalarTimeSeriesReference(bool isOwned) : base(isOwned)
        {
        }

        public void CreateTimeSeriesWithSourceIfNotExists(Func<TimeSeriesSource> createSource)
        {
            Instance ??= new ScalarTimeSeries { Source = createSource() };
        }
    }

    public abstract class TimeSeriesSource
    {
        public ScalarTimeSeries TimeSeries { get; internal set; }
    }

    public abstract class TimeSeriesValidator
    {
    }

    public abstract class ValidatorBase<T> : TimeSeriesValidator
    {
        public bool Validate(DataSample<T> dataSample, DateTime forecastTime) => OnValidate(dataSample, forecastTime);

        protected abstract bool OnValidate(DataSample<T> dataSample, DateTime forecastTime);
    }

    public class ScalarMinMaxValidator : ValidatorBase<double>
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; }

        protected override bool OnValidate(DataSample<double> dataSample, DateTime forecastTime) =>
            dataSample.Value >= Minimum && dataSample.Value <= Maximum;
    }

    /// <summary>Runs when a sample of its series is found invalid: each indicator's value is written into its series.</summary>
    public class ScalarFaultValidator : TimeSeriesValidator
    {
        public Collection<FaultIndicator> FaultIndicators { get; } = new();
    }

    public enum ValidityResult
    {
        AllAlwaysFault,
    }

    public class FaultIndicator
    {
        public ScalarTimeSeries TimeSeries { get; set; }

        public ValidityResult ValidityResult { get; set; }

        public double Value { get; set; }
    }

    public interface IInstantComputeContext
    {
        IExecutionEntityStore EntityStore { get; }
    }

    /// <summary>Computes a series' sample at one time from its inputs.</summary>
    public abstract class InstantComputeMethod<T>
    {
        /// <summary>The series that this method reads: the host recomputes its series when one of them changes.</summary>
        public virtual IEnumerable<ScalarTimeSeries> GetInputTimeSeries() => [];

        public abstract DataSample<T> Compute(TimeSeriesInputsDataSamples inputs, DateTime time, IInstantComputeContext context);
    }

    public class CodedInstantComputeMethod<T>(Func<TimeSeriesInputsDataSamples, DateTime, IInstantComputeContext, DataSample<T>> compute) : InstantComputeMethod<T>
    {
        public override DataSample<T> Compute(TimeSeriesInputsDataSamples inputs, DateTime time, IInstantComputeContext context) => compute(inputs, time, context);
    }

    public class TimeSeriesInputsDataSamples
    {
        /// <summary>The latest sample of the series at or before the time, else a missing one.</summary>
        public DataSample<double> Get(ScalarTimeSeries timeSeries, DateTime time) =>
            timeSeries?.DataSamples.LastOrDefault(s => s.Time <= time) ?? InfluxDataSampleHelper.CreateMissing<double>(time);

        public DataSample<double> GetNonMissingOrNull(ScalarTimeSeries timeSeries, DateTime time)
        {
            DataSample<double> sample = Get(timeSeries, time);
            return sample.IsMissing ? null : sample;
        }
    }

    public interface ITimeSeriesDependencies
    {
        /// <summary>Declares that <paramref name="timeSeries"/> is computed from the inputs; null series are skipped.</summary>
        void RegisterNonNullTimeSeries(ScalarTimeSeries timeSeries, params ScalarTimeSeries[] inputs);
    }
}

namespace FendaVia.Influx.TimeSeries
{
    using FendaVia.Em2s;
    using FendaVia.Em2s.TimeSeries;

    public static class InfluxDataSampleHelper
    {
        public static DataSample<T> CreateRaw<T>(DateTime time, T value) => new(time, value, false, DataSampleValidity.Valid, default);

        public static DataSample<T> CreateRaw<T>(DateTime time, T value, DataSampleValidity validity, DataSampleQuality quality) => new(time, value, false, validity, quality);

        public static DataSample<T> CreateMissing<T>(DateTime time) => new(time, default, true, DataSampleValidity.Valid, default);
    }

    /// <summary>Keeps the values entered by hand in its series.</summary>
    public class ManualScalarDataSource : TimeSeriesSource
    {
        public DataSample<double> Enter(DateTime time, double value)
        {
            DataSample<double> sample = InfluxDataSampleHelper.CreateRaw(time, value);
            TimeSeries.SetDataSample(sample);
            return sample;
        }
    }

    /// <summary>A source fed by a connector; the stand-in handles series of doubles.</summary>
    public abstract class InfluxTimeSeriesDataConnectorSource<T> : TimeSeriesSource
    {
        public double DataScale { get; set; } = 1;

        public double DataOffset { get; set; }

        protected abstract DataConnector DataConnectorCore { get; }

        /// <summary>
        /// Scales each sample in place, runs the series' validators on it and stores it. A sample that a
        /// validator rejects is marked invalid, and each fault indicator writes its value at that time.
        /// </summary>
        public void ScaleAndSaveDataSamples(IList<DataSample<double>> dataSamples, DateTime forecastTime)
        {
            foreach (DataSample<double> sample in dataSamples)
            {
                sample.Value = sample.Value * DataScale + DataOffset;
                if (!TimeSeries.Validators.OfType<ValidatorBase<double>>().All(v => v.Validate(sample, forecastTime)))
                {
                    sample.Validity = DataSampleValidity.Invalid;
                    foreach (FaultIndicator indicator in TimeSeries.Validators.OfType<ScalarFaultValidator>().SelectMany(v => v.FaultIndicators))
                    {
                        indicator.TimeSeries?.SetDataSample(InfluxDataSampleHelper.CreateRaw(sample.Time, indicator.Value));
                    }
                }

                TimeSeries.SetDataSample(sample.Duplicate());
            }
        }
    }
}
