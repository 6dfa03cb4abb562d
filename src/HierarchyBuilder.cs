/*
 * Adds a sirens node, identified by Consts.SireneDataNodeId and labelled with a localized resource
 * string, as a child of the hierarchy's geographic node whenever the hierarchy is extended.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.Sirenes
{
    public class HierarchyBuilder : IHierarchyBuilderExtender
    {
        public HierarchyBuilder()
        {
        }

        public void Extend(Hierarchy hierarchy)
        {
            hierarchy.IsNotNull(null);
            var sirenesHierarchyNode = new HierarchyNode(Consts.SireneDataNodeId, LocalizableString.FromResource(() => SirenesResources.Sirenes));
            hierarchy.Find(StandardNodes.GeographicNodeId).AddChild(sirenesHierarchyNode);
        }
    }
}
