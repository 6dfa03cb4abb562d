/*
 * Builds hidden summary entities for sirene stations. For each station in an execution store that
 * has a location, it copies the station's name, description, location, id, parent, indicator
 * series and photo, and attaches the station's measures that have an indicator series. The series,
 * photo and measure list live in private serialized wrapper properties, and public properties pass
 * through to them. The parameterless constructor is chained by the copying one, so the wrappers
 * exist before their instances are set.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace FendaVia.Influx.Sirenes;

[DataContract(Name = nameof(ClientSireneStation), Namespace = Consts.DataContractNamespace)]
[LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.ClientSireneStation))]
public class ClientSireneStation : InfluxEntity
{
    public ClientSireneStation()
    {
        IndicatorTimeSeriesReference = new ScalarTimeSeriesReference();        
        PhotoReference = new EntityReference<SireneStationPhoto>();
        MeasuresCollection = new EntityCollection<SirenesMeasure>();
    }

    /// <summary>
    /// The source station's Id is stored as OriginalIdentier, so the copy is a separate entity that
    /// still points back to its station. Measures are appended in the order the sequence yields
    /// them.
    /// </summary>
    public ClientSireneStation(SireneStationBase station, IEnumerable<SirenesMeasure> measures):this()
    {
        Name = station.Name;
        Description = station.Description;
        Location = station.Location;
        OriginalIdentier = station.Id;
        Parent = station.Parent;
        IndicatorTimeSeriesReference.Instance = station.IndicatorTimeSeries;

        PhotoReference.Instance = station.Photo;

        foreach (SirenesMeasure m in measures)
            MeasuresCollection.Collection.Add(m);
    }    

    /// <summary>
    /// Always reports hidden, whatever station data was copied in.
    /// </summary>
    public override bool IsHidden => true;

    public ScalarTimeSeries IndicatorTimeSeries
    {
        get => IndicatorTimeSeriesReference.Instance;
        set => IndicatorTimeSeriesReference.Instance = value;
    }

    public IList<SirenesMeasure> Measures => MeasuresCollection.Collection;

    public SireneStationPhoto Photo
    {
        get => PhotoReference.Instance;
        set => PhotoReference.Instance = value;
    }

    [DataMember, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Location)),Required]
    public Location? Location { get; set; }

    [DataMember, LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.OriginalIdentier))]
    public Guid OriginalIdentier { get; set; }

    /// <summary>
    /// These private wrappers are serialized under the public property names, so the data contract
    /// shows IndicatorTimeSeries, Measures and Photo rather than the wrapper names.
    /// </summary>
    [DataMember(Name = nameof(IndicatorTimeSeries)), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.IndicatorTimeSeries))]
    private ScalarTimeSeriesReference IndicatorTimeSeriesReference { get; set; }

    [DataMember(Name = nameof(Measures)), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Measures))]
    private EntityCollection<SirenesMeasure> MeasuresCollection { get; set; }
    
    [DataMember(Name = nameof(Photo)), ConfigurationPersistable]
    [LocalizableDisplayName(typeof(SirenesResources), nameof(SirenesResources.Photo))]
    private EntityReference<SireneStationPhoto> PhotoReference { get; set; }

    public static void AppendClientSirenesStationToStore(IExecutionEntityStore store)
    {
        // ToList takes the station list before the loop starts, so the loop is not enumerating the
        // store's entities while AddEntity changes them.
        foreach (SireneStationBase sirene in store.Entities.OfType<SireneStationBase>().Where(s => s.Location != null).ToList())
        {
            // Only direct children whose Parent is this station count, and only measures with an
            // indicator series. The query is lazy and is enumerated inside the constructor, before
            // AddEntity runs.
            var children = store.Entities.Where(e => e.Parent == sirene).OfType<SirenesMeasure>().Where(m => m.IndicatorTimeSeries is not null).OrderBy(e => e.Name);

            store.AddEntity(new ClientSireneStation(sirene, children));
        }
    }
}
