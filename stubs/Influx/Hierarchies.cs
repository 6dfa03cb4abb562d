// Stand-in of the Influx host platform: the hierarchies and their extenders.
using FendaVia.Em2s;

namespace FendaVia.Influx.Hierarchies
{
    public enum StandardHierarchies
    {
        System,
    }

    public static class StandardNodes
    {
        public static readonly Guid GeographicNodeId = new("6C1C3A57-3E47-4B4F-9D0B-1B2A4F6E8A10");
    }

    public class HierarchyNode(Guid id, LocalizableString name)
    {
        public Guid Id { get; } = id;

        public LocalizableString Name { get; } = name;

        public List<HierarchyNode> Children { get; } = [];

        public void AddChild(HierarchyNode node) => Children.Add(node);
    }

    public class Hierarchy
    {
        public List<HierarchyNode> Nodes { get; } = [];

        public HierarchyNode Find(Guid id) => Find(Nodes, id);

        private static HierarchyNode Find(IEnumerable<HierarchyNode> nodes, Guid id) =>
            nodes.Select(n => n.Id == id ? n : Find(n.Children, id)).FirstOrDefault(n => n != null);
    }

    public interface IHierarchyBuilderExtender
    {
        void Extend(Hierarchy hierarchy);
    }

    public interface IHierarchyService
    {
        void RegisterHierarchyExtender(StandardHierarchies hierarchy, IHierarchyBuilderExtender extender);
    }

    /// <summary>Holds the System hierarchy with its standard Geographic node; an extender is run on it when registered.</summary>
    public class HierarchyService : IHierarchyService
    {
        public HierarchyService()
        {
            System.Nodes.Add(new HierarchyNode(StandardNodes.GeographicNodeId, LocalizableString.FromResource(() => "Géographique")));
        }

        public Hierarchy System { get; } = new();

        public void RegisterHierarchyExtender(StandardHierarchies hierarchy, IHierarchyBuilderExtender extender) => extender.Extend(System);
    }
}
