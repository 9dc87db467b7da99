// The host's part, played by a console program: it loads each part's configurator and plugins, then
// answers one command (or, for `document` with no title, one request per line of standard input).
using System.Reflection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

return Example.Run(args, Console.In, Console.Out);

public static class Example
{
    /// <summary>The parts this host loads.</summary>
    public static readonly Assembly[] Parts =
    [
        typeof(Plugins.AutoCAD.AutoCADRetriever).Assembly,
        typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
    ];

    public static IServiceProvider BuildHost()
    {
        var services = new ServiceCollection();
        foreach (var type in Parts.SelectMany(a => a.GetTypes()).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = (IServiceConfigurator)CreateWith(type, p => null);
            configurator.ConfigureServices(services);
        }

        var provider = services.BuildServiceProvider();
        return provider;
    }

    /// <summary>Creates a type through its first constructor, asking <paramref name="resolve"/> for each parameter.</summary>
    private static object CreateWith(Type type, Func<ParameterInfo, object> resolve)
    {
        var constructor = type.GetConstructors().First();
        return constructor.Invoke(constructor.GetParameters().Select(resolve).ToArray());
    }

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

    private static DocumentRetreiverAttribute Attribute(IDocumentRetreiver retriever) =>
        retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>();

    public static int Run(string[] args, TextReader input, TextWriter output)
    {
        if (args.Length == 0)
        {
            output.WriteLine("commands: plugins | document <process name> <window title> [process id]");
            return 2;
        }

        var provider = BuildHost();
        switch (args[0])
        {
            case "plugins":
                foreach (var retriever in Retrievers(provider))
                    output.WriteLine($"document retriever: {retriever.GetType().FullName} (cache {Attribute(retriever)?.DocumentCacheOption}, call order {Attribute(retriever)?.CallOrder})");
                return 0;
            case "document":
                output.WriteLine(DescribeDocument(provider, args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : null));
                return 0;
            default:
                output.WriteLine($"unknown command: {args[0]}");
                return 2;
        }
    }

    private static string DescribeDocument(IServiceProvider provider, string processName, string windowTitle, int? processId)
    {
        try
        {
            var document = Document(provider, new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle, ProcessId = processId });
            return document == null
                ? "no document"
                : $"group: {document.DocumentGroupName} | name: {document.DocumentName} | type: {document.DocumentType}";
        }
        catch (Exception e)
        {
            return $"{e.GetType().Name}: {e.Message}";
        }
    }
}
