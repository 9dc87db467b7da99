/*
 * Exposes three timeline settings, a group colour, a sign-in key and a list of calendars to show,
 * as typed properties kept in the base Timeline's Properties dictionary. Each getter reads through
 * GetPropertyValueOrDefault and each setter assigns the dictionary entry directly.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(StringLookup.Lookup(8152));
            set => Properties[StringLookup.Lookup(7349)] = value;
        }

        /// <summary>
        /// The key the timeline's Google sign-in is stored under.
        /// </summary>
        public string TimelineKey
        {
            // The storage key is the property's own name via nameof, so renaming this property
            // changes the key under which saved values are found.
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(StringLookup.Lookup(7310));
            set => Properties[StringLookup.Lookup(7215)] = value;
        }

        /// <summary>
        /// Passes every argument unchanged to the base constructor and adds no state of its own.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
