/*
 * Timeline for one Exchange calendar whose settings live in the base class's Properties dictionary
 * under string keys. Each property writes its value into Properties and reads it back through
 * GetPropertyValueOrDefault, so the key strings, not the property names, are what gets stored. For
 * example, the access token is kept under "accessToken". The importer takes the Office 365 path
 * when AccessToken is not null.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get
            {
                return this.GetPropertyValueOrDefault<int>("Color");
            }
            set
            {
                this.Properties["Color"] = value;
            }
        }



        public string AccessToken
        {
            get
            {
                return this.GetPropertyValueOrDefault<string>("accessToken");
            }
            set
            {
                this.Properties["accessToken"] = value;
            }
        }

        /// <summary>
        /// Token cache stored as an int array, with its format kept separately in
        /// SerializedTokenCacheFormat.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get
            {
                return this.GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
            }
            set
            {
                this.Properties["SerializedTokenCache"] = value;
            }
        }

        /// <summary>
        /// Kept as a string, not a DateTime.
        /// </summary>
        public string ValidUntilUtc
        {
            get
            {
                return this.GetPropertyValueOrDefault<string>("ValidUntilUtc");
            }
            set
            {
                this.Properties["ValidUntilUtc"] = value;
            }
        }
        public string SerializedTokenCacheFormat
        {
            get
            {
                return this.GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
            }
            set
            {
                this.Properties["SerializedTokenCacheFormat"] = value;
            }
        }

        public string ExchangeCalendarId
        {
            get
            {
                return this.GetPropertyValueOrDefault<string>("ExchangeCalendarId");
            }
            set
            {
                this.Properties["ExchangeCalendarId"] = value;
            }
        }

        /// <summary>
        /// Passes every argument to the base Timeline unchanged.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
