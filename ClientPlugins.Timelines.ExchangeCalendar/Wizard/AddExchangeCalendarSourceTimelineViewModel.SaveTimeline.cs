/*
 * Turns the wizard's fields and the signed-in Office 365 credentials into an Exchange calendar
 * timeline and hands it to State, adding a new one or updating the one being edited. The same
 * State.EditedTimeline check chooses both the object and whether AddTimeline or UpdateTimeline is
 * called, so the two always agree.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Saves the timeline only after a successful connection, with the signed-in credentials;
        /// a failure is reported through Error and keeps the wizard on this page.
        /// </summary>
        private bool SaveTimeline()
        {
            // With no successful sign-in there is no token to store, so nothing is created or
            // saved.
            if (!IsAuthSuccess)
                return false;

            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // The timeline type name is passed as both arguments; the cast throws
                    // InvalidCastException if the factory returns another type, which the catch
                    // below reports.
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                // A null or empty title falls back to the translated default calendar name.
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Timelines_ExchangeCalendar_CalendarDisplayName"] : Title;
                // CanMoveToNextPage has already replaced an unparsable interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
                timeline.Color = GetColor();
                timeline.SourceAddress = "";

                timeline.AccessToken = office365Credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(office365Credentials.ValidUntilUtc);
                // Each element of the serialized token cache is stored as an int, giving an int
                // array of the same length.
                timeline.SerializedTokenCache = office365Credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
                timeline.SerializedTokenCacheFormat = office365Credentials.SerializedTokenCacheFormat;

                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception exception)
            {
                // Any failure in the steps above, the casts and int.Parse included, becomes Error,
                // and the page reports false.
                Error = exception;
                return false;
            }

            return true;
        }
    }
}
