// Stand-in of the Influx host platform: entities and the references between them, held in memory.
using System.Reflection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s
{
    public abstract class EntityBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Description { get; set; }

        public EntityBase Parent { get; set; }

        public virtual bool IsHidden => false;

        protected virtual void OnValidate(IObjectValidationContext context)
        {
        }

        protected virtual void OnInitializeDependencies(IReadOnlyCollection<EntityBase> entities, ITimeSeriesDependencies dependencies)
        {
        }

        protected virtual void OnInitializeSimulation(SimulationInitializationContext context)
        {
        }

        internal void Validate(IObjectValidationContext context) => OnValidate(context);

        internal void InitializeDependencies(IReadOnlyCollection<EntityBase> entities, ITimeSeriesDependencies dependencies) =>
            OnInitializeDependencies(entities, dependencies);

        /// <summary>The instances of the references that this entity owns, whatever their declared access.</summary>
        internal IEnumerable<EntityBase> GetOwnedEntities()
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (property.GetIndexParameters().Length == 0 && property.GetValue(this) is EntityReferenceBase { IsOwned: true, Entity: not null } reference)
                    {
                        yield return reference.Entity;
                    }
                }
            }
        }
    }

    public interface ILocalizableEntity
    {
    }

    public class SimulationInitializationContext
    {
    }

    public abstract class EntityReferenceBase
    {
        protected EntityReferenceBase(bool isOwned)
        {
            IsOwned = isOwned;
        }

        /// <summary>An owned instance is stored as a child of the entity that holds the reference.</summary>
        public bool IsOwned { get; }

        internal abstract EntityBase Entity { get; }
    }

    public class EntityReference<T> : EntityReferenceBase where T : EntityBase
    {
        public EntityReference() : this(false)
        {
        }

        public EntityReference(bool isOwned) : base(isOwned)
        {
        }

        public T Instance { get; set; }

        public Guid? Id => Instance?.Id;

        internal override EntityBase Entity => Instance;
    }

    public class EntityCollection<T> where T : EntityBase
    {
        public IList<T> Collection { get; } = new List<T>();
    }

    public static class EntityExtensions
    {
        public static IEnumerable<T> FindDescendant<T>(this IEnumerable<EntityBase> entities, EntityBase ancestor) where T : EntityBase =>
            entities.OfType<T>().Where(e => IsDescendant(e, ancestor));

        public static IEnumerable<T> FindDescendant<T>(this Influx.Execution.IExecutionEntityStore store, EntityBase ancestor) where T : EntityBase =>
            store.Entities.FindDescendant<T>(ancestor);

        private static bool IsDescendant(EntityBase entity, EntityBase ancestor)
        {
            for (EntityBase parent = entity.Parent; parent != null; parent = parent.Parent)
            {
                if (parent == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

namespace FendaVia.Influx
{
    using FendaVia.Em2s;

    public class InfluxEntity : EntityBase
    {
        protected virtual void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
        }

        internal void SaveInfluxEntity(IInfluxEntitySaveChangesContext context) => OnSaveInfluxEntity(context);
    }

    public class InfluxSettingsEntity : InfluxEntity
    {
    }

    public class Quantity : EntityBase
    {
        public string Mnemonic { get; set; }

        public string Unit { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class SystemTimeZone : EntityBase
    {
        /// <summary>A <see cref="TimeZoneInfo"/> identifier.</summary>
        public string TimeZoneId { get; set; }

        /// <summary>Reads <paramref name="time"/> as a time of this zone; null when the zone is unknown.</summary>
        public DateTime? ConvertTimeToUtc(DateTime time) =>
            TimeZoneInfo.TryFindSystemTimeZoneById(TimeZoneId ?? string.Empty, out TimeZoneInfo zone)
                ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), zone)
                : null;
    }

    public class InfluxSchedulerConfiguration
    {
        public bool Enable { get; set; }

        public PeriodSpan Period { get; set; }
    }

    public enum PeriodSpanUnit
    {
        Minutes,
        Days,
    }

    public record PeriodSpan(int Value, PeriodSpanUnit Unit);

    /// <summary>The standard quantities that the host seeds its configuration with.</summary>
    public enum StandardQuantities
    {
        Bool,
        Temperature,
        Conductivity,
        Concentration,
        pH,
        RedOxPotential,
        Turbidity,
        VolumeFlowRate,
        Precipitation,
        Pressure,
        VolumeCapacitance,
        Height,
        Depth,
    }

    public static class InfluxEnvironment
    {
        /// <summary>The host's data folder: INFLUX_DATA_DIRECTORY, else a folder under the system temp folder.</summary>
        public static string DataDirectory { get; set; } =
            Environment.GetEnvironmentVariable("INFLUX_DATA_DIRECTORY") ?? Path.Combine(Path.GetTempPath(), "Influx");
    }
}

namespace FendaVia.Influx.Entities
{
    public class Folder : FendaVia.Em2s.EntityBase
    {
    }
}
