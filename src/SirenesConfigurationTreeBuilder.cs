/*
 * Registers the configuration tree hierarchy: folders can hold SireneStationBase entities, and
 * each of those can hold SirenesMeasure entries.
 */
namespace FendaVia.Influx.Sirenes
{
    using System.Diagnostics.CodeAnalysis;

    using FendaVia.Em2s;
    using FendaVia.Influx.Entities;

    using Lordetro.Em2s.Configuration.Services;
    using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

    [ExcludeFromCodeCoverage]
    public class SirenesConfigurationTreeBuilder : IConfigurationTreeServiceBuilder
    {
        public void Configure(IConfigurationTreeService service)
        {
            ValidationHelper.IsNotNull(service, null);

            service.HierarchyForType<Folder>()
                .AddChildInHierarchy<SireneStationBase>();

            service.HierarchyForType<SireneStationBase>()
                .AddChildInHierarchy<SirenesMeasure>();
        }
    }
}
