/*
 * Plain data record for one calendar: a display name, an integer color value and an Outlook
 * calendar identifier.
 */
using System.Xml.Serialization;


namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }

    }
}
