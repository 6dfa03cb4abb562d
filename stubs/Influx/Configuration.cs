// Stand-in of the Influx host platform: the configuration repository over the host's in-memory entities,
// its save and validation, and the quantities importer.
using System.ComponentModel.DataAnnotations;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Configuration.Providers;
using FendaVia.Influx.Configuration.Repository;

namespace FendaVia.Em2s.Metadata
{
    public interface IModelMetadata
    {
    }
}

namespace FendaVia.Em2s.Configuration
{
    public enum ObjectValidationErrorType
    {
        Error,
    }

    public record ObjectValidationError(ObjectValidationErrorType Type, string Message);

    public interface IObjectValidationContext
    {
        void AddError(ObjectValidationError error);

        void CheckEntityReferenceIsNotNull(EntityBase entity, params EntityReferenceBase[] references);
    }

    public interface IEntitySavingContext
    {
        IEnumerable<T> GetEntities<T>();
    }

    public interface IConfigurationRepository : IDisposable
    {
        IEnumerable<T> GetEntities<T>();

        T Get<T>(Guid id) where T : EntityBase;

        T GetParent<T>(EntityBase entity) where T : EntityBase;

        T GetSingletonEntity<T>() where T : EntityBase, new();

        void Add(EntityBase entity);

        void Update(EntityBase entity);

        void SaveChanges();
    }

    public interface IConfigurationApplication : IServiceProvider
    {
        IConfigurationRepositoriesFactory RepositoriesFactory { get; }
    }

    public interface IConfigurationApplicationModuleStartedContext : IServiceProvider
    {
        IConfigurationApplication Application { get; }
    }

    public class EntitySaveChangesContext(IServiceProvider serviceProvider, IConfigurationRepository repository) : IInfluxEntitySaveChangesContext
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;

        public IConfigurationRepository Repository { get; } = repository;

        public IEnumerable<T> GetEntities<T>() => Repository.GetEntities<T>();

        public T GetSingletonEntity<T>() where T : EntityBase, new() => Repository.GetSingletonEntity<T>();

        public T[] GetChildren<T>(Guid parentId) where T : EntityBase => GetEntities<T>().Where(e => e.Parent?.Id == parentId).ToArray();

        public Quantity GetStandardQuantity(StandardQuantities quantity) =>
            GetEntities<Quantity>().SingleOrDefault(q => q.Mnemonic == ConfigurationStore.Standards[quantity].Mnemonic);
    }

    /// <summary>
    /// Add and Update mark entities; SaveChanges runs each marked entity's save hook (entities added meanwhile
    /// too), stores the instances that they own as their children, validates them, and throws with the
    /// messages of the errors found (a ValidationException).
    /// </summary>
    public sealed class ConfigurationRepository(ConfigurationStore store, IServiceProvider serviceProvider) : IConfigurationRepository, IObjectValidationContext
    {
        private readonly List<EntityBase> changed = [];
        private readonly List<ObjectValidationError> errors = [];

        public IEnumerable<T> GetEntities<T>() => store.Entities.OfType<T>();

        public T Get<T>(Guid id) where T : EntityBase => GetEntities<T>().SingleOrDefault(e => e.Id == id);

        public T GetParent<T>(EntityBase entity) where T : EntityBase => entity.Parent as T;

        public T GetSingletonEntity<T>() where T : EntityBase, new()
        {
            T singleton = GetEntities<T>().SingleOrDefault();
            if (singleton == null)
            {
                singleton = new T();
                Add(singleton);
            }

            return singleton;
        }

        public void Add(EntityBase entity)
        {
            if (!store.Entities.Contains(entity))
            {
                store.Entities.Add(entity);
            }

            Update(entity);
        }

        public void Update(EntityBase entity)
        {
            if (!changed.Contains(entity))
            {
                changed.Add(entity);
            }
        }

        public void SaveChanges()
        {
            if (changed.Count == 0)
            {
                return;
            }

            var context = new EntitySaveChangesContext(serviceProvider, this);
            for (int i = 0; i < changed.Count; i++)
            {
                (changed[i] as InfluxEntity)?.SaveInfluxEntity(context);
                foreach (EntityBase owned in changed[i].GetOwnedEntities().Where(e => !store.Entities.Contains(e)).ToList())
                {
                    owned.Parent = changed[i];
                    Add(owned);
                }
            }

            errors.Clear();
            changed.ForEach(e => e.Validate(this));
            changed.Clear();
            if (errors.Count > 0)
            {
                throw new ValidationException(string.Join(Environment.NewLine, errors.Select(e => e.Message)));
            }

            store.Version++;
        }

        public void AddError(ObjectValidationError error) => errors.Add(error);

        public void CheckEntityReferenceIsNotNull(EntityBase entity, params EntityReferenceBase[] references)
        {
            foreach (EntityReferenceBase reference in references.Where(r => r?.Entity == null))
            {
                AddError(new ObjectValidationError(ObjectValidationErrorType.Error, $"{entity.Name}: a required reference is empty."));
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The host's configuration: its entities, seeded with the standard quantities, and the number of saves.</summary>
    public class ConfigurationStore
    {
        internal static readonly Dictionary<StandardQuantities, (string Mnemonic, string Name, string Unit)> Standards = new()
        {
            [Influx.StandardQuantities.Bool] = ("Bool", "Booléen", "Unitless"),
            [Influx.StandardQuantities.Temperature] = ("Temperature", "Température", "DegreeCelsius"),
            [Influx.StandardQuantities.Conductivity] = ("Conductivity", "Conductivité", "MicroSiemensPerCentimeter"),
            [Influx.StandardQuantities.Concentration] = ("Concentration", "Concentration", "MilligrammPerLiter"),
            [Influx.StandardQuantities.pH] = ("PH", "pH", "Unitless"),
            [Influx.StandardQuantities.RedOxPotential] = ("RedOxPotential", "Potentiel redox", "Millivolt"),
            [Influx.StandardQuantities.Turbidity] = ("Turbidity", "Turbidité", "NephelometricTurbidityUnit"),
            [Influx.StandardQuantities.VolumeFlowRate] = ("VolumeFlowRate", "Débit", "CubicMeterPerSecond"),
            [Influx.StandardQuantities.Precipitation] = ("Precipitation", "Précipitation", "Millimeter"),
            [Influx.StandardQuantities.Pressure] = ("Pressure", "Pression", "Pascal"),
            [Influx.StandardQuantities.VolumeCapacitance] = ("VolumeCapacitance", "Volume", "CubicMeter"),
            [Influx.StandardQuantities.Height] = ("Height", "Hauteur", "Meter"),
            [Influx.StandardQuantities.Depth] = ("Depth", "Profondeur", "Meter"),
        };

        public List<EntityBase> Entities { get; } =
            Standards.Values.Select(q => (EntityBase)new Quantity { Mnemonic = q.Mnemonic, Name = q.Name, Unit = q.Unit }).ToList();

        public int Version { get; internal set; }
    }
}

namespace FendaVia.Influx
{
    public interface IInfluxEntitySaveChangesContext : IEntitySavingContext
    {
        IServiceProvider ServiceProvider { get; }

        IConfigurationRepository Repository { get; }

        T GetSingletonEntity<T>() where T : EntityBase, new();

        T[] GetChildren<T>(Guid parentId) where T : EntityBase;

        Quantity GetStandardQuantity(StandardQuantities quantity);
    }
}

namespace FendaVia.Influx.Configuration.Repository
{
    public interface IConfigurationRepositoriesFactory
    {
        IConfigurationRepository CreateConfigurationRepositoryFromCurrentVersion();
    }
}

namespace FendaVia.Influx.Configuration
{
    public class QuantitiesImport
    {
        internal List<Quantity> Quantities { get; } = [];

        public void AddQuantity(string mnemonic, string name, string unit) => Quantities.Add(new Quantity { Mnemonic = mnemonic, Name = name, Unit = unit });
    }

    public interface IConfigurationImport
    {
        void Import(IConfigurationImportContext context, byte[] fileContent);

        void Update(IConfigurationImportContext context, Guid entityTargetId, byte[] fileContent);
    }

    public interface IConfigurationImportContext
    {
        IEnumerable<EntityBase> AllEntities { get; }

        void ReportMessage(string message);

        void UpdateEntity(EntityBase entity);
    }

    /// <summary>An import over a configuration repository; the messages reported are kept.</summary>
    public class ConfigurationImportContext(IConfigurationRepository repository) : IConfigurationImportContext
    {
        public List<string> Messages { get; } = [];

        public IEnumerable<EntityBase> AllEntities => repository.GetEntities<EntityBase>();

        public void ReportMessage(string message) => Messages.Add(message);

        public void UpdateEntity(EntityBase entity) => repository.Update(entity);
    }
}

namespace FendaVia.Influx.Configuration.Providers
{
    public interface IConfigurationProvider<T>
    {
        void Import(IConfigurationRepository repository, IModelMetadata modelMetadata, IEnumerable<T> items);
    }

    /// <summary>Adds each imported quantity whose mnemonic the repository doesn't hold yet.</summary>
    public class QuantitiesProvider : IConfigurationProvider<QuantitiesImport>
    {
        public void Import(IConfigurationRepository repository, IModelMetadata modelMetadata, IEnumerable<QuantitiesImport> items)
        {
            foreach (Quantity quantity in items.SelectMany(i => i.Quantities))
            {
                if (!repository.GetEntities<Quantity>().Any(q => q.Mnemonic == quantity.Mnemonic))
                {
                    repository.Add(quantity);
                }
            }
        }
    }
}
