/*
 * Abstract base entity for a siren station, holding a location, a photo and four scalar time
 * series behind serializable references. The final invalidation series merges the manual and
 * automatic invalidation series. The indicator series takes the recent maximum of the indicator
 * series of the station's SirenesMeasure descendants. OnInitializeDependencies fills the array
 * that ComputeIndicator reads, so it must run first. Validation requires non-zero coordinates and
 * three of the references, and saving creates the manual series when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Sirenes
{
    [DataContract(Name = nameof(SireneStationBase), Namespace = Consts.DataContractNamespace)]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.SireneStation))]
    public abstract class SireneStationBase : InfluxEntity, ILocalizableEntity
    {
        #region Fields

        /// <summary>
        /// Indicator series of the descendant measures, captured in OnInitializeDependencies and
        /// read by ComputeIndicator; null until dependencies are initialized.
        /// </summary>
        private ScalarTimeSeries[] indicatorTimeSeriesComputeDependencies;

        #endregion

        #region Constructors

        public SireneStationBase()
        {
            // The references are created first because each time-series property reads and writes
            // through its reference's Instance.
            AutomaticInvalidationTimeSeriesReference = new ScalarTimeSeriesReference(true);
            ManualInvalidationTimeSeriesReference = new ScalarTimeSeriesReference(true);
            FinalInvalidationTimeSeriesReference = new ScalarTimeSeriesReference(true);
            IndicatorTimeSeriesReference = new ScalarTimeSeriesReference(true);
            PhotoReference = new EntityReference<SireneStationPhoto>(true);

            // Final and indicator series compute each instant through the private methods of this
            // instance; the manual series is fed by a ManualScalarDataSource.
            FinalInvalidationTimeSeries = new ScalarTimeSeries(new CodedInstantComputeMethod<double>(this.ComputeFinalValidity));
            IndicatorTimeSeries = new ScalarTimeSeries(new CodedInstantComputeMethod<double>(this.ComputeIndicator));

            ManualInvalidationTimeSeries = new ScalarTimeSeries()
            {
                Source = new ManualScalarDataSource()
            };
        }

        #endregion

        #region Public properties

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Location))]
        [System.ComponentModel.DataAnnotations.Required]
        public Location Location { get; set; }

        /// <summary>
        /// Held and serialized only through its reference property; the other series and the photo
        /// follow the same pattern.
        /// </summary>
        public ScalarTimeSeries AutomaticInvalidationTimeSeries
        {
            get => AutomaticInvalidationTimeSeriesReference.Instance;
            set => AutomaticInvalidationTimeSeriesReference.Instance = value;
        }

        public ScalarTimeSeries ManualInvalidationTimeSeries
        {
            get => ManualInvalidationTimeSeriesReference.Instance;
            set => ManualInvalidationTimeSeriesReference.Instance = value;
        }

        public ScalarTimeSeries FinalInvalidationTimeSeries
        {
            get => FinalInvalidationTimeSeriesReference.Instance;
            set => FinalInvalidationTimeSeriesReference.Instance = value;
        }

        public ScalarTimeSeries IndicatorTimeSeries
        {
            get => IndicatorTimeSeriesReference.Instance;
            set => IndicatorTimeSeriesReference.Instance = value;
        }

        public SireneStationPhoto Photo
        {
            get => PhotoReference.Instance;
            set => PhotoReference.Instance = value;
        }


        #endregion
        #region Private / internal properties

        /// <summary>
        /// Serialized under the public property's name. Unlike the other series references, it is
        /// public and not marked as a required reference.
        /// </summary>
        [DataMember(Name = nameof(AutomaticInvalidationTimeSeries))]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.AutomaticInvalidationTimeSeries))]
        public ScalarTimeSeriesReference AutomaticInvalidationTimeSeriesReference { get; set; }

        [DataMember(Name = nameof(ManualInvalidationTimeSeries))]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.ManualInvalidationTimeSeries))]
        private ScalarTimeSeriesReference ManualInvalidationTimeSeriesReference { get; set; }

        [DataMember(Name = nameof(FinalInvalidationTimeSeries))]
        [RequiredEntityReference]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.FinalInvalidationTimeSeries))]
        private ScalarTimeSeriesReference FinalInvalidationTimeSeriesReference { get; set; }

        [DataMember(Name = nameof(IndicatorTimeSeries))]
        [RequiredEntityReference]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IndicatorTimeSeries))]
        private ScalarTimeSeriesReference IndicatorTimeSeriesReference { get; set; }

        [DataMember(Name = nameof(Photo))]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Photo))]
        private EntityReference<SireneStationPhoto> PhotoReference { get; set; }

        #endregion

        #region Protected methods

        protected override void OnValidate(IObjectValidationContext context)
        {
            base.OnValidate(context);

            // A zero latitude or longitude is treated as unset, so a point exactly on the equator
            // or the prime meridian is rejected; a null Location skips both checks.
            if (Location != null && Location.Latitude == 0)
            {
                context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, "Inser the latitude location"));
            }

            if (Location != null && Location.Longitude == 0)
            {
                context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, "Inser the longitude location"));
            }
            // The automatic invalidation reference is not part of this check, so a station may
            // have no automatic series.
            context.CheckEntityReferenceIsNotNull(this, ManualInvalidationTimeSeriesReference, FinalInvalidationTimeSeriesReference, IndicatorTimeSeriesReference);
        }

        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            base.OnSaveInfluxEntity(context);

            // Ensures a manual invalidation series backed by a manual source exists whenever the
            // entity is saved.
            ManualInvalidationTimeSeriesReference.CreateTimeSeriesWithSourceIfNotExists(() => new ManualScalarDataSource());
        }

        protected override void OnInitializeDependencies(IReadOnlyCollection<EntityBase> entities, ITimeSeriesDependencies dependencies)
        {
            base.OnInitializeDependencies(entities, dependencies);

            dependencies.RegisterNonNullTimeSeries(FinalInvalidationTimeSeries, AutomaticInvalidationTimeSeries, ManualInvalidationTimeSeries);
            if (IndicatorTimeSeries != null)
            {
                // The indicator depends on every SirenesMeasure below this station: two measures
                // give two dependencies, and with none the indicator series is disabled instead of
                // computed.
                indicatorTimeSeriesComputeDependencies = entities.FindDescendant<SirenesMeasure>(this).Select(m => m.IndicatorTimeSeries).ToArray();

                dependencies.RegisterNonNullTimeSeries(IndicatorTimeSeries, indicatorTimeSeriesComputeDependencies);
                IndicatorTimeSeries.IsDisabled = indicatorTimeSeriesComputeDependencies.Length == 0;
            }
        }

        #endregion

        #region Private methods

        private DataSample<double> ComputeFinalValidity(TimeSeriesInputsDataSamples inputs, DateTime time, IInstantComputeContext context)
        {
            // Either positive input gives 1. Manual 0 with automatic 2 yields 1, manual 0 with
            // automatic missing yields 0, and both missing yields a missing sample.
            var rawManual = inputs.GetNonMissingOrNull(ManualInvalidationTimeSeries, time);
            var rawAutomatic = inputs.GetNonMissingOrNull(AutomaticInvalidationTimeSeries, time);

            double value = 0;

            if (rawManual == null && rawAutomatic == null)
            {
                return InfluxDataSampleHelper.CreateMissing<double>(time);
            }
            else if(rawManual != null && rawManual.Value > 0) 
            { 
                value = 1;
            }
            else if(rawAutomatic != null && rawAutomatic.Value > 0)
            {
                value = 1;
            }


            // Quality and validity are merged from both inputs; the array holds a null entry when
            // one input is missing.
            var quality = new[] { rawManual, rawAutomatic }.ComputeDefaultDataSampleQualityMethod();
            var validity = new[] { rawManual, rawAutomatic }.GetMergedValidity();
            return InfluxDataSampleHelper.CreateRaw<double>(time, value, validity, quality);
        }

        private DataSample<double> ComputeIndicator(TimeSeriesInputsDataSamples inputs, DateTime time, IInstantComputeContext context)
        {

            // Each measure indicator is sampled at the requested instant and missing samples are
            // dropped; if all are missing, the result is missing.
            var dataSamplesResult = indicatorTimeSeriesComputeDependencies.Select(ts => inputs.Get(ts, time)).ToList();
            var dataSamples = dataSamplesResult.Where(v => v.IsNotMissing()).ToList();

            if (dataSamples.Count == 0)
            {
                return InfluxDataSampleHelper.CreateMissing<double>(time);
            }


            var validity = dataSamples.GetMergedValidity();

            var qualityIndicator = dataSamples.ComputeDefaultDataSampleQualityMethod();
            // Quality is marked estimated when at least one measure was missing, for example 2 of
            // 3 present.
            var quality = qualityIndicator.WithEstimated(dataSamplesResult.Count != dataSamples.Count);

            // Only samples whose own time lies within the 12 hours before the requested time
            // count, and the value is their maximum, or 0 when all are older. At 12:00, with 3 at
            // 01:00 and 5 at 23:00 the day before, only the first qualifies and the value is 3.
            var sampleIn12HoursFromValidDataSamples = dataSamples.Where(d => d.Time >= time.AddHours(-12)).ToList();

            var value = sampleIn12HoursFromValidDataSamples.Count > 0 ? sampleIn12HoursFromValidDataSamples.Max(d => d.Value) : 0;
     
            return InfluxDataSampleHelper.CreateRaw<double>(time, value, validity, quality);
        }

        #endregion
    }
}
