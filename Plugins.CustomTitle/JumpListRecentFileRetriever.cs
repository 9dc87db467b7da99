using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds a document's full path in the user's jump lists (the automatic destination files), by the
    /// file name shown in the window title.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private readonly string automaticDestinationsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> destinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();

        public bool IsEnabled => Directory.Exists(automaticDestinationsDir);

        /// <summary>
        /// The path of the newest jump-list entry whose file name matches the title. When the kept
        /// lists have none, every file is read again and triedToRetrieveByForce says so.
        /// </summary>
        public (string fileName, bool triedToRetrieveByForce) GetRecentFilePathDocument(string title, int processId)
        {
            lock (destinations)
            {
                Refresh(false);
                var fileName = FindNewest(title);
                if (fileName != null)
                    return (fileName, false);

                Refresh(true);
                return (FindNewest(title), true);
            }
        }

        /// <summary>Parses a file again only when its last-write time changed, or when forced.</summary>
        private void Refresh(bool force)
        {
            var files = Directory.GetFiles(automaticDestinationsDir, "*.automaticDestinations-ms");
            foreach (var removed in destinations.Keys.Except(files).ToArray())
                destinations.Remove(removed);

            foreach (var file in files)
            {
                var timestamp = File.GetLastWriteTimeUtc(file);
                if (!force && destinations.TryGetValue(file, out var kept) && kept.Timestamp == timestamp)
                    continue;
                try
                {
                    destinations[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                }
                catch (Exception e)
                {
                    // A file being written, or not a jump list, is skipped until it changes again.
                    ApplicationLog.WriteError(e);
                    destinations.Remove(file);
                }
            }
        }

        private string FindNewest(string title) => destinations.Values
            .SelectMany(d => d.AutomaticDestination.DestListEntries)
            .Where(e => string.Equals(e.Path.Substring(e.Path.LastIndexOfAny(new[] { '\\', '/' }) + 1), title, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.LastModified)
            .Select(e => e.Path)
            .FirstOrDefault();
    }
}
