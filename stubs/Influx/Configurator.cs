// Stand-in of the Influx host platform: the configurator's options, tree and form metadata, which record what they are told.
using System.Linq.Expressions;
using System.Reflection;
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace Lordetro.Em2s.Application.Configurator
{
    public class ConfiguratorOptions
    {
        public List<Type> EntityTypes { get; } = [];

        public List<Type> ObjectTypes { get; } = [];

        public List<Type> SingletonEntityTypes { get; } = [];

        public List<IConfigurationTreeServiceBuilder> TreeBuilders { get; } = [];

        public List<IFormMetadataBuilder> FormMetadataBuilders { get; } = [];

        public void RegisterObjectEntitiesFromAssembly(Assembly assembly) =>
            EntityTypes.AddRange(assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(EntityBase)) && !t.IsAbstract));

        public void RegisterObject<T>() => ObjectTypes.Add(typeof(T));

        public void RegisterSingletonEntity<T>() where T : EntityBase, new() => SingletonEntityTypes.Add(typeof(T));

        public void RegisterConfiguratorTreeBuilder<T>() where T : IConfigurationTreeServiceBuilder, new() => TreeBuilders.Add(new T());

        public void RegisterConfiguratorFormMetadataBuilder<T>() where T : IFormMetadataBuilder, new() => FormMetadataBuilders.Add(new T());
    }

    public static class ConfiguratorFeatureExtensions
    {
        public static void Configurator(this FendaVia.Em2s.Runtime.RuntimeFeatures features, Action<ConfiguratorOptions> configure) => configure(features.ConfiguratorOptions);
    }
}

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree
{
    public interface IConfigurationTreeService
    {
        ConfigurationTreeHierarchy HierarchyForType<T>();
    }

    public class ConfigurationTreeHierarchy(List<Type> children)
    {
        public ConfigurationTreeHierarchy AddChildInHierarchy<T>()
        {
            children.Add(typeof(T));
            return this;
        }
    }

    /// <summary>Records, per type, the types allowed as its children in the configurator tree.</summary>
    public class ConfigurationTreeService : IConfigurationTreeService
    {
        public Dictionary<Type, List<Type>> AllowedChildren { get; } = [];

        public ConfigurationTreeHierarchy HierarchyForType<T>()
        {
            if (!AllowedChildren.TryGetValue(typeof(T), out List<Type> children))
            {
                AllowedChildren[typeof(T)] = children = [];
            }

            return new ConfigurationTreeHierarchy(children);
        }
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public interface IConfigurationTreeServiceBuilder
    {
        void Configure(IConfigurationTreeService service);
    }

    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService metadataService);
    }

    public enum AllFieldsBehavior
    {
        Hide,
    }

    public interface IFormMetadataService
    {
        FormTypeMetadata<T> ForType<T>(AllFieldsBehavior allFieldsBehavior);
    }

    /// <summary>A field's form setting; Group is null outside a group.</summary>
    public record FormField(string Name, bool IsShown, string Group, bool IsGroupCollapsed);

    public class FormTypeMetadata(AllFieldsBehavior allFieldsBehavior)
    {
        public AllFieldsBehavior AllFieldsBehavior { get; } = allFieldsBehavior;

        public List<FormField> Fields { get; } = [];
    }

    public class FormTypeMetadata<T>(AllFieldsBehavior allFieldsBehavior) : FormTypeMetadata(allFieldsBehavior)
    {
        private string group;
        private bool isGroupCollapsed;

        public FormTypeMetadata<T> Show(Expression<Func<T, object>> field) => Add(field, true);

        public FormTypeMetadata<T> Hide(Expression<Func<T, object>> field) => Add(field, false);

        public FormTypeMetadata<T> BeginGroup(string name, bool isCollapsed)
        {
            group = name;
            isGroupCollapsed = isCollapsed;
            return this;
        }

        public FormTypeMetadata<T> EndGroup()
        {
            group = null;
            return this;
        }

        private FormTypeMetadata<T> Add(Expression<Func<T, object>> field, bool isShown)
        {
            Expression body = field.Body is UnaryExpression conversion ? conversion.Operand : field.Body;
            Fields.Add(new FormField(((MemberExpression)body).Member.Name, isShown, group, isGroupCollapsed));
            return this;
        }
    }

    /// <summary>Records, per type, the fields shown or hidden and their groups.</summary>
    public class FormMetadataService : IFormMetadataService
    {
        public Dictionary<Type, FormTypeMetadata> Types { get; } = [];

        public FormTypeMetadata<T> ForType<T>(AllFieldsBehavior allFieldsBehavior)
        {
            var metadata = new FormTypeMetadata<T>(allFieldsBehavior);
            Types[typeof(T)] = metadata;
            return metadata;
        }
    }
}
