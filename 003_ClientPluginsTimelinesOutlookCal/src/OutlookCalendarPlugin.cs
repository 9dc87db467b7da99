using System.Text.Json.Serialization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NAME_PREFIX = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// The source and timeline type names hold the same string but are separate constants, so
        /// either can change without the other.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    }
}
