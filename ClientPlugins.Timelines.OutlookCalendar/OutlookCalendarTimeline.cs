/*
 * Timeline subtype that keeps its calendar list and category flag in the inherited Properties
 * dictionary, keyed by property name.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // A missing list is created, stored and returned, so items added to the returned list
            // are kept.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof (OutlookCalendars)) ?? (this.OutlookCalendars = new List<OutlookCalendar>());
            set => this.Properties[nameof (OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            // A missing or null value reads as false.
            get => this.GetPropertyValueOrDefault<bool?>("UseCategories").GetValueOrDefault();
            set => this.Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
