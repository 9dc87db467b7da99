// Stand-in for the host program's document tracking types: only the members the plug-ins call.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime
{
    /// <summary>Each part's service registrations; the host calls it before building its provider.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public enum DocumentCacheOption
    {
        None,
        PerProcess,
        AppLevel,
        MatchApplicationDocumentType
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        public int CallOrder { get; set; }
    }

    /// <summary>The foreground window the tracker asks about.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }

        public int? ProcessId { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>Asks CheckForProcess first and reads the document only for a matching process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo();

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo() : null;
        }
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    using System.Dynamic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public static class MarshalEx
    {
        /// <summary>No COM server runs on this machine, so this fails as the real call does when the application is not running.</summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running instance of {progId}.", unchecked((int)0x800401E3));
        }
    }

    /// <summary>Late-bound property reads through reflection, for objects that plain dynamic binding can't read.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic ToReflectionDynamic(object target) => new ReflectionDynamicWrapper(target);

        private class ReflectionDynamicWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine($"[log] {exception.GetType().Name}: {exception.Message}");
        }
    }
}
