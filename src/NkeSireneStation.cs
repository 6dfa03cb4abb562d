namespace FendaVia.Influx.Sirenes;

using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;

/// <summary>
/// Defines an NKE sirene station.
/// </summary>
[DataContract(Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(NkeSireneStation))]
public class NkeSireneStation : SireneStationBase
{
    /// <summary>
    /// Shared by all stations, for verbose tracing of each tag processed.
    /// </summary>
    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    /// <summary>
    /// Initializes a new instance of the <see cref="NkeSireneStation" /> class.
    /// </summary>
    public NkeSireneStation()
    {
        this.SystemTimeZoneReference = new();
        // A new station defaults to port 995 on the server address below; UseSsl still defaults to
        // false.
        this.ServerPort = 995;
        this.ServerAddress = "pop3.live.com";
    }

    /// <summary>
    /// Gets or sets the identifier.
    /// </summary>
    /// <value>The identifier.</value>
    [DataMember(Name = "StationIdentifier")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public string StationIdentifier { get; set; }

    /// <summary>
    /// Gets or sets the server address.
    /// </summary>
    /// <value>The server address.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    [Required]
    public string ServerAddress { get; set; }

    /// <summary>
    /// Gets or sets the server port.
    /// </summary>
    /// <value>The server port.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    [Required]
    public int ServerPort { get; set; }

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    /// <value>The user name.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public string UserName { get; set; }

    /// <summary>
    /// Gets or sets the password.
    /// </summary>
    /// <value>The password.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets true if this sirene station uses the SSL protocol to connect to the host
    /// server.
    /// </summary>
    /// <value>True if the sirene is using SSL protocol.</value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public bool UseSsl { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether station should download configuration file and update model.
    /// </summary>
    /// <value>
    ///   <c>true</c> if station should download the configuration file, check it and update model; otherwise, <c>false</c>.
    /// </value>
    [DataMember]
    [LocalizableDisplayName(typeof(SirenesResources))]
    public bool DownloadConfigurationAndUpdate { get; set; }

    /// <summary>
    /// Gets or sets the last processed file.
    /// </summary>
    /// <value>
    /// The last processed file.
    /// </value>
    [ExecutionPersistable]
    public string LastProcessedFile { get; set; }

    /// <summary>
    /// Gets or sets the system time zone.
    /// </summary>
    public SystemTimeZone SystemTimeZone
    {
        get => this.SystemTimeZoneReference.Instance;
        set => this.SystemTimeZoneReference.Instance = value;
    }

    /// <summary>
    /// Persisted under the name "SystemTimeZone"; the public SystemTimeZone property reads and
    /// writes through this reference.
    /// </summary>
    [DataMember(Name = "SystemTimeZone")]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SystemTimeZone))]
    private EntityReference<SystemTimeZone> SystemTimeZoneReference { get; set; }

    /// <summary>
    /// Called when the influx station is being saved.
    /// </summary>
    /// <param name="context">The context.</param>
    protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
    {
        base.OnSaveInfluxEntity(context);
        // Only when this flag is set are the mail attachments downloaded and missing measures and
        // raw series created; existing ones are never removed or renamed here.
        if (this.DownloadConfigurationAndUpdate)
        {
            SirenesSettings sirenesSettings = context.GetSingletonEntity<SirenesSettings>();
            NkeGeneralSettings nkeSettings = context.GetSingletonEntity<NkeGeneralSettings>();
            SirenesMeasure[] measures = context.GetChildren<SirenesMeasure>(this.Id);
            // The first child folder is taken as the raw data folder; one is created and added
            // when the station has none.
            Folder folder = context.GetChildren<Folder>(this.Id).FirstOrDefault();
            if (folder == null)
            {
                folder = new()
                {
                    Name = SirenesResources.RawData,
                    Parent = this,
                };
                context.Repository.Add(folder);
            }

            var series = context.GetChildren<ScalarTimeSeries>(folder.Id).ToList();
            // The attachments are downloaded on every save with the flag set, and their measure
            // tags drive all the creation below.
            string[] tags = NkeParser.GetMeasureTags(context.ServiceProvider.GetService<INkePopDriver>().DownloadAttachments(nkeSettings, this));
            foreach (string tagName in tags)
            {
                TraceSource.TraceVerbose(SirenesResources.ProcessingNkeTag.FormatCurrentCulture(tagName));
                // A measure is matched to a tag through the file tag name of its value series
                // source; measures whose value series has another source type never match and are
                // left alone.
                SirenesMeasure measure = measures.FirstOrDefault(m => (m.ValueTimeSeries?.Source as NkeDataSource)?.FileTagName == tagName);
                if (measure == null)
                {
                    // A new measure gets a value series fed by the file tag and an indicator
                    // series computed from that value series.
                    measure = new SirenesMeasure
                    {
                        Name = tagName,
                        Parent = this,
                        ValueTimeSeries = new ScalarTimeSeries(),
                        IndicatorTimeSeries = new ScalarTimeSeries
                        {
                            Name = SirenesResources.IndicatorTimeSeries,
                        },
                    };

                    measure.ValueTimeSeries.Name = SirenesResources.ValueTimeSeries;
                    measure.ValueTimeSeries.Source = new NkeDataSource
                    {
                        FileTagName = tagName,
                    };

                    // When no mapping or quantity is found, the measure keeps the raw tag as its
                    // name and its value series has no quantity.
                    Quantity quantity = this.GetQuantityFromTagName(context, tagName);
                    if (quantity != null)
                    {
                        measure.Name = quantity.Name;
                        measure.ValueTimeSeries.Quantity = quantity;
                    }

                    measure.IndicatorTimeSeries.ComputeMethod = new SireneMeasureIndicator
                    {
                        InputTimeSeries = measure.ValueTimeSeries,
                    };

                    // Validators are appended after the quantity is set, because the default range
                    // validator is only added when a measure setting exists for that quantity.
                    measure.AppendValidators(sirenesSettings, this);
                    context.Repository.Add(measure);
                }

                // Each tag also gets one raw series in the folder; series with another source type
                // never match.
                ScalarTimeSeries fileSeries = series.FirstOrDefault(e => (e.Source as NkeDataSource)?.FileTagName == tagName);
                if (fileSeries == null)
                {
                    fileSeries = new ScalarTimeSeries()
                    {
                        Name = tagName,
                        Parent = folder,
                        Source = new NkeDataSource
                        {
                            FileTagName = tagName,
                        },
                    };

                    context.Repository.Add(fileSeries);
                }
            }
        }
    }

    /// <summary>
    /// Returns the quantity of the first mapping whose file tag name is a case-insensitive prefix
    /// of the tag, under the current culture, or null when none matches or the mapping has no
    /// quantity.
    /// </summary>
    private Quantity GetQuantityFromTagName(IInfluxEntitySaveChangesContext context, string tagName)
    {
        NkeGeneralSettings settings = context.GetSingletonEntity<NkeGeneralSettings>();
        // Mapping order matters: with mappings "Temp" and "Temperature", a tag "Temperature1"
        // resolves to whichever comes first.
        NkeGeneralSettingsMeasureMapping measureMapping = settings.MeasureSettings.FirstOrDefault(m => tagName.StartsWith(m.FileTagName, StringComparison.CurrentCultureIgnoreCase));
        if (measureMapping != null)
        {
            return measureMapping.QuantityId != null ? context.Repository.Get<Quantity>(measureMapping.QuantityId.Value) : null;
        }

        return null;
    }
}
