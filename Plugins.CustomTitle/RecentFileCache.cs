using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Remembers the document found for the last window (same process and title), and how many
    /// forced jump-list lookups for that window found nothing.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private ApplicationInfo window;
        private DocumentInfo document;
        private int jumpListFileRetries;

        /// <summary>
        /// The document cached for this window; for another window the cache is cleared and null is
        /// returned.
        /// </summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (IsSameWindow(application))
                return document;

            window = application;
            document = null;
            jumpListFileRetries = 0;
            return null;
        }

        /// <summary>Called for the window just asked about in GetOrClearFromCache.</summary>
        public void Cache(ApplicationInfo application, DocumentInfo info)
        {
            window = application;
            document = info;
        }

        /// <summary>
        /// With count set, counts one more forced lookup that found nothing; true once the retries
        /// are used up.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool count)
        {
            if (count)
                jumpListFileRetries++;
            return jumpListFileRetries >= MaxJumpListFileRetries;
        }

        private bool IsSameWindow(ApplicationInfo application) =>
            window != null && window.ProcessId == application.ProcessId && window.ProcessName == application.ProcessName && window.WindowTitle == application.WindowTitle;
    }
}
