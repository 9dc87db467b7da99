using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// The plugin templates uses FileSystemWatcher which monitors files and reports in case of change.
    /// Custom title support watching application custom titles file.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        private readonly object lockObject = new object();
        /// <summary>
        /// Starting with an empty handler means Changed is never null, so FireChanged can raise it
        /// without a null check.
        /// </summary>
        public event EventHandler Changed = (sender, args) => { };

        private FileSystemWatcher fswDirectory;
        private FileSystemWatcher fswWatchedDirectory;
        private readonly string fullPath;
        private readonly string fileName;
        private readonly string watchedDirectory;
        private readonly string directory;

        /// <summary>
        /// The constructor takes a path to the watched file as a parameter.
        /// </summary>
        /// <param name="path">path to automatic destination file</param>
        public CustomTitleFileWatcher(string path)
        {
            fullPath = path;
            fileName = Path.GetFileName(path);
            watchedDirectory = Path.GetDirectoryName(fullPath);
            // For "C:\a\b\f.ms", watchedDirectory is "C:\a\b" and directory is "C:\a". Both
            // watchers observe the parent, so a rename of the watched folder itself is also seen.
            directory = Path.GetDirectoryName(watchedDirectory);
        }

        /// <summary>
        /// Start the watcher.
        /// </summary>
        public void Start()
        {
            lock (lockObject)
            {
                try
                {
                    // Calling Stop first disposes any earlier watchers, so a repeated Start never
                    // leaves two sets running. The lock is re-entrant, so the nested lock in Stop
                    // does not block.
                    Stop();

                    // Because the filter matches the file name in any subfolder, fsw_Fired
                    // compares full paths to keep only the exact file.
                    fswWatchedDirectory = new FileSystemWatcher(directory);

                    // watcher only for the specific file
                    fswDirectory = new FileSystemWatcher(directory, fileName);

                    // this event will be fired when the file will be created
                    fswDirectory.Created += fsw_Fired;

                    // this two events will be fired when the file or the directory will be renamed
                    fswDirectory.Renamed += fsw_Fired;
                    fswWatchedDirectory.Renamed += fsw_Fired;

                    // this event will be fired when the file will be deleted
                    fswDirectory.Deleted += fsw_Fired;

                    // this event will be fired when the file will be modified
                    fswDirectory.Changed += fsw_Fired;

                    // the watcher will watch subdirectories
                    fswWatchedDirectory.IncludeSubdirectories = true;
                    // the watcher will watch subdirectories
                    fswDirectory.IncludeSubdirectories = true;

                    // lets watch!
                    fswWatchedDirectory.EnableRaisingEvents = true;
                    fswDirectory.EnableRaisingEvents = true;
                }
                catch (Exception exception)
                {
                    // Failures are logged, not thrown, and some watchers may already exist. A
                    // later Stop or Start disposes them.
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        /// <summary>
        /// Stop the watcher.
        /// </summary>
        public void Stop()
        {
            lock (lockObject)
            {
                if (fswDirectory != null)
                {
                    // Events are disabled before unhooking and disposing, so no handler runs on a
                    // watcher that is being torn down.
                    fswDirectory.EnableRaisingEvents = false;

                    fswDirectory.Changed -= fsw_Fired;
                    fswDirectory.Created -= fsw_Fired;
                    fswDirectory.Deleted -= fsw_Fired;
                    fswDirectory.Renamed -= fsw_Fired;

                    fswDirectory.Dispose();
                    fswDirectory = null;
                }

                if (fswWatchedDirectory != null)
                {
                    fswWatchedDirectory.EnableRaisingEvents = false;
                    fswWatchedDirectory.Renamed -= fsw_Fired;
                    fswWatchedDirectory.Dispose();
                    fswWatchedDirectory = null;
                }
            }
        }

        private void fsw_Fired(object sender, FileSystemEventArgs e)
        {
            lock (lockObject)
            {
                // A null watcher means Stop has run, so events still queued from before are
                // dropped.
                if (fswDirectory != null)
                {
                    if (string.Compare(e.FullPath, fullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        FireChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Renamed subscriptions bind to this overload and the others bind to the
        /// FileSystemEventArgs one. This overload takes no lock.
        /// </summary>
        private void fsw_Fired(object sender, RenamedEventArgs e)
        {
            // Since && binds tighter than ||, this fires when the folder is renamed away or into
            // place and the file exists at the new path, or when the file itself is renamed away.
            if ((string.Compare(e.OldFullPath, watchedDirectory, StringComparison.OrdinalIgnoreCase) == 0) &&
                File.Exists(Path.Combine(e.FullPath, fileName)) ||
                ((string.Compare(e.FullPath, watchedDirectory, StringComparison.OrdinalIgnoreCase) == 0) &&
                File.Exists(Path.Combine(e.FullPath, fileName))) ||
                (string.Compare(e.OldFullPath, fullPath, StringComparison.OrdinalIgnoreCase) == 0))
            {
                FireChanged();
            }
        }

        private void FireChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
