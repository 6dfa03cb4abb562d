// Stand-in of the Influx host platform: plain helpers and attributes.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace FendaVia.Em2s
{
    public static class StringHelper
    {
        public static string FormatCurrentCulture(this string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);
    }

    public static class PathHelper
    {
        public static void CreateDirectoriesIfNotExists(string path) => Directory.CreateDirectory(path);

        public static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static string GetValidStringForFileName(string value) =>
            string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    public static class ValidationHelper
    {
        public static void IsNotNull(this object value, string name)
        {
            ArgumentNullException.ThrowIfNull(value, name);
        }
    }

    public static class DateTimeHelper
    {
        public static readonly DateTime UtcMaxValueInSeconds = new(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider provider) => (T)provider.GetService(typeof(T));
    }

    public static class TraceSourceExtensions
    {
        private static readonly ConcurrentDictionary<string, TraceSource> Sources = new();

        /// <summary>One source per name, so that every caller of a name shares its listeners.</summary>
        public static TraceSource Create(string name) => Sources.GetOrAdd(name, n => new TraceSource(n, SourceLevels.All));

        public static void TraceVerbose(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Verbose, 0, message);

        public static void TraceError(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Error, 0, message);

        public static void TraceException(this TraceSource source, Exception exception) => source.TraceEvent(TraceEventType.Error, 0, exception.ToString());
    }

    public class LocalizableString
    {
        private readonly Func<string> text;

        private LocalizableString(Func<string> text)
        {
            this.text = text;
        }

        public static LocalizableString FromResource(Func<string> resource) => new(resource);

        public override string ToString() => text();
    }

    public abstract class DataConnector
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizableDisplayNameAttribute(Type resourceType, string resourceKey = null) : Attribute
    {
        public Type ResourceType { get; } = resourceType;

        public string ResourceKey { get; } = resourceKey;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LocalizableEnumMemberDisplayNameAttribute(Type resourceType, string resourceKey) : Attribute
    {
        public Type ResourceType { get; } = resourceType;

        public string ResourceKey { get; } = resourceKey;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PositiveValueAttribute(bool allowZero) : Attribute
    {
        public bool AllowZero { get; } = allowZero;
    }
}

namespace FendaVia.Em2s.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigurationPersistableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredEntityReferenceAttribute : Attribute
    {
    }
}

namespace FendaVia.Em2s.Execution
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ExecutionPersistableAttribute : Attribute
    {
    }
}
