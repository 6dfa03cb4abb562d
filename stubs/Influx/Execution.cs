// Stand-in of the Influx host platform: the execution entity store, tasks and the compute dispatcher.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Execution
{
    public interface IExecutionEntityStore
    {
        IReadOnlyCollection<EntityBase> Entities { get; }

        IEnumerable<T> GetEntities<T>();

        T GetSingleton<T>();

        void AddEntity(EntityBase entity);
    }

    public class ExecutionEntityStore(IEnumerable<EntityBase> entities) : IExecutionEntityStore
    {
        private readonly List<EntityBase> entities = entities.ToList();

        public IReadOnlyCollection<EntityBase> Entities => entities;

        public IEnumerable<T> GetEntities<T>() => entities.OfType<T>();

        public T GetSingleton<T>() => entities.OfType<T>().Single();

        public void AddEntity(EntityBase entity) => entities.Add(entity);
    }

    public interface ITask
    {
        void Execute(IInfluxTaskExecutionContext context);
    }

    public interface IInfluxTaskExecutionContext
    {
        TaskProgress Progress { get; }

        IServiceProvider ServiceProvider { get; }

        IExecutionEntityStore EntityStore { get; }

        IComputeDispatcherFactory ComputeDispatcherFactory { get; }

        CancellationToken CancellationToken { get; }
    }

    public class TaskProgress(string name)
    {
        public string Name { get; } = name;

        public string Message { get; private set; }

        public bool IsEnded { get; private set; }

        public TaskProgress CreateSubTask(string name, int weight) => new(name);

        public void ReportProgress(int index, int count, string message) => Message = $"{index + 1}/{count} {message}";

        public void ReportEnd() => IsEnded = true;
    }

    public class TaskConfiguration(InfluxSchedulerConfiguration scheduler)
    {
        public InfluxSchedulerConfiguration Scheduler { get; } = scheduler;

        public bool RunImmediatelyAfterStartup { get; set; }
    }

    public interface ITaskRegistrationService
    {
        void RegisterTask(string name, ITask task, TaskConfiguration configuration);
    }

    public record RegisteredTask(string Name, ITask Task, TaskConfiguration Configuration);

    public class TaskRegistrationService : ITaskRegistrationService
    {
        public List<RegisteredTask> Tasks { get; } = [];

        public void RegisterTask(string name, ITask task, TaskConfiguration configuration) => Tasks.Add(new RegisteredTask(name, task, configuration));
    }
}

namespace Lordetro.Em2s.Application.TimeSeries
{
    public interface IComputeDispatcher : IDisposable
    {
        /// <summary>Records that the samples were stored into the series; disposing recomputes what depends on it.</summary>
        void AppendObservedCompute(IEnumerable<DataSample<double>> dataSamples, ScalarTimeSeries timeSeries);
    }

    public interface IComputeDispatcherFactory
    {
        IComputeDispatcher Create(string name);
    }

    /// <summary>Which series each computed series reads, as the entities and compute methods declare it.</summary>
    public class TimeSeriesDependencies : ITimeSeriesDependencies
    {
        private readonly Dictionary<ScalarTimeSeries, HashSet<ScalarTimeSeries>> inputs = [];

        public TimeSeriesDependencies(IReadOnlyCollection<EntityBase> entities)
        {
            foreach (EntityBase entity in entities)
            {
                entity.InitializeDependencies(entities, this);
                if (entity is ScalarTimeSeries { ComputeMethod: not null } computed)
                {
                    RegisterNonNullTimeSeries(computed, computed.ComputeMethod.GetInputTimeSeries().ToArray());
                }
            }
        }

        public void RegisterNonNullTimeSeries(ScalarTimeSeries timeSeries, params ScalarTimeSeries[] inputTimeSeries)
        {
            if (timeSeries == null)
            {
                return;
            }

            if (!inputs.TryGetValue(timeSeries, out HashSet<ScalarTimeSeries> set))
            {
                inputs[timeSeries] = set = [];
            }

            set.UnionWith(inputTimeSeries.Where(i => i != null));
        }

        internal IEnumerable<ScalarTimeSeries> GetInputs(ScalarTimeSeries timeSeries) =>
            inputs.TryGetValue(timeSeries, out HashSet<ScalarTimeSeries> set) ? set : [];

        internal IEnumerable<ScalarTimeSeries> GetDependents(ScalarTimeSeries timeSeries) =>
            inputs.Where(i => i.Value.Contains(timeSeries) && i.Key.ComputeMethod != null && !i.Key.IsDisabled).Select(i => i.Key);
    }

    /// <summary>
    /// On dispose, recomputes every enabled series that depends on an observed one, directly or through
    /// others, at the times observed in its inputs; a series is computed after the inputs that change.
    /// </summary>
    public class ComputeDispatcher(TimeSeriesDependencies dependencies, IInstantComputeContext context) : IComputeDispatcher
    {
        private readonly Dictionary<ScalarTimeSeries, SortedSet<DateTime>> times = [];

        public void AppendObservedCompute(IEnumerable<DataSample<double>> dataSamples, ScalarTimeSeries timeSeries)
        {
            if (!times.TryGetValue(timeSeries, out SortedSet<DateTime> set))
            {
                times[timeSeries] = set = [];
            }

            set.UnionWith(dataSamples.Select(s => s.Time));
        }

        public void Dispose()
        {
            var pending = new HashSet<ScalarTimeSeries>();
            var queue = new Queue<ScalarTimeSeries>(times.Keys);
            while (queue.Count > 0)
            {
                foreach (ScalarTimeSeries dependent in dependencies.GetDependents(queue.Dequeue()).Where(pending.Add))
                {
                    queue.Enqueue(dependent);
                }
            }

            var inputs = new TimeSeriesInputsDataSamples();
            while (pending.Count > 0)
            {
                ScalarTimeSeries next = pending.FirstOrDefault(s => !dependencies.GetInputs(s).Any(pending.Contains)) ?? pending.First();
                pending.Remove(next);
                var at = new SortedSet<DateTime>(dependencies.GetInputs(next).Where(times.ContainsKey).SelectMany(i => times[i]));
                foreach (DateTime time in at)
                {
                    next.SetDataSample(next.ComputeMethod.Compute(inputs, time, context));
                }

                times[next] = at;
            }

            times.Clear();
        }
    }
}
