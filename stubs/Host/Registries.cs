// Stand-in for the host program's registries: they keep what plugins register, by type name, for the
// host (the example) to use.
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimelineFactory<T>(string typeName, Func<T> create) where T : Timeline;

        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> create) where T : class;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterSourceType(SourceType sourceType);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
    }

    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();

        public List<TimelineType> TimelineTypes { get; } = new();

        public Dictionary<(string TypeName, Type EntityType), Func<object>> EntityFactories { get; } = new();

        public void RegisterTimelineFactory<T>(string typeName, Func<T> create) where T : Timeline => TimelineFactories[typeName] = create;

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> create) where T : class => EntityFactories[(typeName, typeof(T))] = create;

        public Timeline Create(string typeName, string genericTypeName) => TimelineFactories[typeName]();

        /// <summary>The entity factory registered for the timeline's type that makes a T, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : class, new()
        {
            var factory = EntityFactories.FirstOrDefault(f => f.Key.TypeName == timeline.TypeName && typeof(T).IsAssignableFrom(f.Key.EntityType)).Value;
            return factory != null ? (T)factory() : new T();
        }
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public List<SourceType> SourceTypes { get; } = new();

        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create) => AddTimelineViewModelFactories[sourceTypeName] = create;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translation table: a key reads as itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host hands a part: its name, its content folder and the user's settings folder.</summary>
    public class PluginContext(string spec, string contentDir, string settingsDir)
    {
        public string Spec { get; } = spec;

        public string ContentDir { get; } = contentDir;

        public string SettingsDir { get; } = settingsDir;
    }
}
