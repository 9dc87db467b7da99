// The host's part, played by a console program: it loads each part's configurator and plugins, then
// answers one command (or, for `document` with no window given, one window a line of standard input).
using System.Globalization;
using System.Reflection;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

// The value Run returns becomes the process exit code: 0 on success, 1 on an error, 2 for usage or
// an unknown command.
return Example.Run(args, Console.In, Console.Out);

public static class Example
{
    /// <summary>The parts this host loads.</summary>
    public static readonly Assembly[] Parts =
    [
        typeof(ExchangeCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
        typeof(Plugins.AutoCAD.AutoCADRetriever).Assembly,
        typeof(Plugins.CustomTitle.CustomTitleRetreiver).Assembly,
        typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
    ];

    /// <summary>Environment variable with the Graph base address (the stand-in's, on this machine).</summary>
    public const string GraphBaseAddressVariable = "GRAPH_BASE_ADDRESS";

    /// <summary>Environment variable with the Exchange Web Services address (the stand-in's, on this machine).</summary>
    public const string EwsAddressVariable = "EWS_ADDRESS";

    /// <summary>Environment variable with the user's settings folder that the host hands to plug-ins.</summary>
    public const string SettingsDirVariable = "PLUGIN_SETTINGS_DIR";

    /// <summary>
    /// Order matters: base services first, then every configurator adds its own, then the provider
    /// is built, then every [Plugin] class is constructed against it. Services added after
    /// BuildServiceProvider would not be seen. Each created plugin object is discarded, so only
    /// what its constructor does with the services it receives lasts.
    /// </summary>
    public static IServiceProvider BuildHost(string settingsDir = null)
    {
        // Precedence is the argument, then the environment variable, then
        // LocalApplicationData\ClientPlugins\Settings.
        settingsDir ??= Environment.GetEnvironmentVariable(SettingsDirVariable)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClientPlugins", "Settings");
        // CreateDirectory does nothing if the folder already exists, so repeated runs are fine.
        Directory.CreateDirectory(settingsDir);
        var services = new ServiceCollection();
        // One registry instance is registered under four service types, so timelines the factory
        // creates and types the registry lists come from the same object.
        var timelineTypes = new TimelineTypeRegistry();
        services.AddSingleton<ITimelineTypeRegistry>(timelineTypes);
        services.AddSingleton<ITimelineFactory>(timelineTypes);
        services.AddSingleton<ITimelineEntityFactory>(timelineTypes);
        services.AddSingleton(timelineTypes);
        services.AddSingleton<SourceTypeRegistry>();
        // Forwarding to the concrete registration keeps one shared instance; registering the
        // interface with its own implementation type would create a second registry.
        services.AddSingleton<ISourceTypeRegistry>(p => p.GetRequiredService<SourceTypeRegistry>());
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<GlobalAppSettings>();
        services.AddSingleton<TimelinesMessageClient>();
        services.AddSingleton<IPE, PE>();

        // Every constructor parameter is given the part's PluginContext, so a configurator can
        // only take that.
        foreach (var type in Types(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
            ((IServiceConfigurator)CreateWith(type, p => ContextFor(type, settingsDir))).ConfigureServices(services);

        var provider = services.BuildServiceProvider();
        foreach (var type in Types(t => t.GetCustomAttribute<PluginAttribute>() != null))
            CreateWith(type, p => ResolveForPlugin(provider, ContextFor(type, settingsDir), p.ParameterType));

        // These are static settings, so an environment override applies to every later call in the
        // process; without the variable the existing value is kept.
        AuthenticationConstants.GraphBaseAddress = Environment.GetEnvironmentVariable(GraphBaseAddressVariable) ?? AuthenticationConstants.GraphBaseAddress;
        AuthenticationConstants.EwsAddress = Environment.GetEnvironmentVariable(EwsAddressVariable) ?? AuthenticationConstants.EwsAddress;
        return provider;
    }

    /// <summary>The parts' classes; the WPF views, which can't load without the WPF runtime, are passed over.</summary>
    private static IEnumerable<Type> Types(Func<Type, bool> predicate) =>
        Parts.SelectMany(LoadableTypes).Where(t => t.IsClass && !t.IsAbstract && predicate(t));

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Types that failed to load appear as null entries; the ones that loaded are still
            // used.
            return e.Types.Where(t => t != null);
        }
    }

    /// <summary>Creates a type through its first public constructor, asking <paramref name="resolve"/> for each parameter.</summary>
    private static object CreateWith(Type type, Func<ParameterInfo, object> resolve)
    {
        // First throws InvalidOperationException for a class with no public constructor; with
        // several, whichever reflection lists first is used.
        var constructor = type.GetConstructors().First();
        return constructor.Invoke(constructor.GetParameters().Select(resolve).ToArray());
    }

    /// <summary>The part's name, its folder in the output as its content folder, and the settings folder.</summary>
    private static PluginContext ContextFor(Type type, string settingsDir)
    {
        // For the assembly Plugins.CustomTitle, the content folder is <output
        // folder>\Plugins.CustomTitle.
        var name = type.Assembly.GetName().Name;
        return new PluginContext(name, Path.Combine(AppContext.BaseDirectory, name), settingsDir);
    }

    /// <summary>A plugin's constructor parameter: its context, a Func that resolves T when called, or a service.</summary>
    private static object ResolveForPlugin(IServiceProvider provider, PluginContext context, Type parameterType)
    {
        if (parameterType == typeof(PluginContext))
            return context;
        // A Func<T> parameter gets a delegate that resolves T each time it is called, not at
        // construction; for example Func<TimelinesMessageClient> becomes
        // Resolver<TimelinesMessageClient>.
        if (parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(Func<>))
            return typeof(Example).GetMethod(nameof(Resolver), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(parameterType.GetGenericArguments()[0]).Invoke(null, [provider]);
        // Throws InvalidOperationException for an unregistered type, which stops BuildHost.
        return provider.GetRequiredService(parameterType);
    }

    /// <summary>
    /// A generic method is needed because Func&lt;T&gt; for a type known only at run time must be
    /// built through MakeGenericMethod.
    /// </summary>
    private static Func<T> Resolver<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    /// <summary>
    /// Retrievers are asked in call order and the first non-null document wins; an exception from
    /// any retriever propagates to the caller.
    /// </summary>
    public static DocumentInfo Document(IServiceProvider provider, ApplicationInfo application)
    {
        foreach (var retriever in Retrievers(provider))
        {
            var document = retriever.GetDocument(application);
            if (document != null)
                return document;
        }
        return null;
    }

    /// <summary>The registered retrievers in their CallOrder.</summary>
    public static IEnumerable<IDocumentRetreiver> Retrievers(IServiceProvider provider) =>
        provider.GetServices<IDocumentRetreiver>().OrderBy(r => Attribute(r)?.CallOrder ?? 0);

    /// <summary>
    /// Null for a retriever class without the attribute, which Retrievers orders as call order 0;
    /// OrderBy is stable, so equal orders keep registration order.
    /// </summary>
    private static DocumentRetreiverAttribute Attribute(IDocumentRetreiver retriever) =>
        retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>();

    /// <summary>
    /// A timeline saved as {"typeName": ..., "displayName": ..., "properties": {...}}, created through
    /// the factory registered for its type; a plain value is stored as itself (a string as a string).
    /// An Exchange timeline's saved token is restored (runs begin behind sign-in).
    /// </summary>
    public static Timeline LoadTimeline(IServiceProvider provider, string path)
    {
        // A missing typeName or displayName reads as null.
        var saved = JObject.Parse(File.ReadAllText(path));
        var timeline = provider.GetRequiredService<ITimelineFactory>().Create((string)saved["typeName"], (string)saved["typeName"]);
        timeline.DisplayName = (string)saved["displayName"];
        // A missing properties object gives none. A JValue is unwrapped, so "UpdateInterval": 300
        // is stored as the long 300; arrays and objects are stored as JTokens.
        foreach (var property in ((JObject)saved["properties"] ?? new JObject()).Properties())
            timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
        // Only a timeline with a saved AccessToken passes its credentials on to
        // Office365Credentials.
        if (timeline is ExchangeCalendarTimeline exchange && exchange.AccessToken != null)
            provider.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchange);
        return timeline;
    }

    /// <summary>Calls the day-view loader registered for the timeline's type and waits for its callback.</summary>
    public static (Activity[] Activities, Exception Error) DayView(IServiceProvider provider, Timeline timeline, DateTime from, DateTime to)
    {
        // The indexer throws KeyNotFoundException when no day-view loader is registered for the
        // type.
        var loader = provider.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.TypeName];
        (Activity[], Exception) answer = ([], new TimeoutException("the loader did not call back"));
        using var done = new ManualResetEventSlim();
        // The load request holds just this timeline, with a null state.
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to, (results, error) =>
        {
            // If the results lack the timeline, empty activities are returned alongside the error.
            answer = (results.GetValueOrDefault(timeline)?.Activities ?? [], error);
            done.Set();
        });
        // The Wait result is ignored; a timeout shows only as the unchanged default answer.
        done.Wait(TimeSpan.FromSeconds(30));
        return answer;
    }

    /// <summary>
    /// startDate and endDate are ints in the yyyyMMdd form the usage text gives; ToArray runs the
    /// whole enumeration before returning.
    /// </summary>
    public static Activity[] Fetch(IServiceProvider provider, Timeline timeline, int startDate, int endDate) =>
        provider.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.TypeName].Enumerate(timeline, startDate, endDate, null, false).ToArray();

    /// <summary>ExchangeCalendarImporter.GetEvents as a caller makes it, with the host's entity factory.</summary>
    public static Activity[] Import(IServiceProvider provider, Timeline timeline, DateTime from, DateTime to)
    {
        // Each call of the factories below creates a new Group or Activity bound to this timeline.
        var entities = provider.GetRequiredService<ITimelineEntityFactory>();
        // The host stores no encrypted passwords here, so a saved one is handed on as it is.
        return ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, () => entities.Create<Group>(timeline), () => entities.Create<Activity>(timeline), from, to,
            provider.GetRequiredService<Office365CalendarService>(), password => password, provider.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDayStartShift());
    }

    public static int Run(string[] args, TextReader input, TextWriter output)
    {
        // With no arguments, only the usage line is printed, and nothing is built.
        if (args.Length == 0)
        {
            output.WriteLine("commands: plugins | document <process name> <window title> [process id] | document (windows from standard input) | dayview|import <timeline.json> <from> <to> | fetch <timeline.json> <yyyyMMdd> <yyyyMMdd>");
            return 2;
        }

        // BuildHost runs before the try, so a failure while building the host leaves Run as an
        // exception rather than an error line.
        var provider = BuildHost();
        try
        {
            switch (args[0])
            {
                case "plugins":
                    Plugins(provider, output);
                    return 0;
                // Arguments after the command form the window, e.g. notepad "notes.txt - Notepad"
                // 1234 gives process name, title and id.
                case "document" when args.Length > 1:
                    output.WriteLine(DescribeDocument(provider, args[1..]));
                    return 0;
                // Reads until end of input; each line is answered on its own, and a bad line only
                // prints an error.
                case "document":
                    // One window a line: process name, window title and process id, separated by tabs.
                    while (input.ReadLine() is { } line)
                        output.WriteLine(DescribeDocument(provider, line.Split('\t')));
                    return 0;
                case "dayview":
                    // Missing arguments throw IndexOutOfRangeException and end in the catch below
                    // with exit code 1; dates parse with the invariant culture.
                    var (activities, error) = DayView(provider, LoadTimeline(provider, args[1]), DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture));
                    Print(output, activities);
                    if (error != null)
                        output.WriteLine($"error: {error.GetBaseException().Message}");
                    // Exits 1 when the loader reported an error, even after printing the
                    // activities it did return.
                    return error == null ? 0 : 1;
                case "fetch":
                    Print(output, Fetch(provider, LoadTimeline(provider, args[1]), int.Parse(args[2]), int.Parse(args[3])));
                    return 0;
                case "import":
                    Print(output, Import(provider, LoadTimeline(provider, args[1]), DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture)));
                    return 0;
                default:
                    output.WriteLine($"unknown command: {args[0]}");
                    return 2;
            }
        }
        catch (Exception e)
        {
            // GetBaseException reports the innermost exception, e.g. what a constructor threw
            // inside a TargetInvocationException.
            output.WriteLine($"error: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
            return 1;
        }
    }

    private static string DescribeDocument(IServiceProvider provider, string[] window)
    {
        try
        {
            // A window with fewer than two fields, or a process id that is not a number, becomes
            // an error line; with no third field the id is null.
            var document = Document(provider, new ApplicationInfo { ProcessName = window[0], WindowTitle = window[1], ProcessId = window.Length > 2 ? int.Parse(window[2]) : null });
            return document == null ? "no document" : $"group: {document.DocumentGroupName} | name: {document.DocumentName} | type: {document.DocumentType}";
        }
        catch (Exception e)
        {
            // Errors stay on the line for that window, so reading standard input continues.
            return $"error: {e.GetType().Name}: {e.Message}";
        }
    }

    /// <summary>
    /// Prints every registration the parts made, without running any loader or fetcher.
    /// </summary>
    private static void Plugins(IServiceProvider provider, TextWriter output)
    {
        var timelineTypes = provider.GetRequiredService<TimelineTypeRegistry>();
        var sources = provider.GetRequiredService<SourceTypeRegistry>();
        foreach (var type in timelineTypes.TimelineTypes)
            output.WriteLine($"timeline type: {type.TypeName} ({type.GetDefaultDisplayName()}, factory: {timelineTypes.TimelineFactories.ContainsKey(type.TypeName)}, part: {type.Spec})");
        foreach (var entity in timelineTypes.EntityFactories.Keys)
            output.WriteLine($"entity factory: {entity.TypeName} -> {entity.EntityType.Name}");
        foreach (var source in sources.SourceTypes)
            output.WriteLine($"source type: {source.Name} ({source.GetName()}, help: {source.HelpTopic})");
        foreach (var (name, loader) in sources.DayViewLoaders)
            output.WriteLine($"day-view loader: {name} -> {loader.GetType().Name}");
        foreach (var (name, fetcher) in sources.ActivityFetchers)
            output.WriteLine($"activity fetcher: {name} -> {fetcher.GetType().Name}");
        foreach (var (name, create) in sources.AddTimelineViewModelFactories)
            output.WriteLine($"add-timeline wizard: {name} -> {create().GetType().Name}");
        foreach (var retriever in Retrievers(provider))
            output.WriteLine($"document retriever: {retriever.GetType().FullName} (cache {Attribute(retriever)?.DocumentCacheOption}, call order {Attribute(retriever)?.CallOrder})");
    }

    private static void Print(TextWriter output, Activity[] activities)
    {
        // A null group prints as empty brackets; an inactive activity gets an "(inactive)" suffix.
        foreach (var activity in activities)
            output.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm zzz} - {activity.EndTime:yyyy-MM-dd HH:mm zzz}  {activity.DisplayName}  [{activity.Group?.DisplayName}]{(activity.IsActive ? "" : " (inactive)")}");
        // The count line is written even when there are no activities.
        output.WriteLine($"{activities.Length} activities");
    }

    /// <summary>The host service that the calendar parts take and do not call.</summary>
    private sealed class PE : IPE
    {
    }
}
