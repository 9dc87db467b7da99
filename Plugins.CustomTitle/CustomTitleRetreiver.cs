/*
 * Maps a tracked window's process name and title to a document entry, using tab-separated regex
 * rules read from a local and a common properties file. Rules load lazily on the first GetDocument
 * call, local file first and common second. Reading the local path also starts a file watcher
 * whose change event clears the rule array, so the next call rereads both files. GetDocument,
 * Dispose and the change handler share one lock, which serializes access to the rules, the watcher
 * and the result cache. When the jump-list retriever is enabled, a recent file path can replace
 * the regex-derived document name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.MatchApplicationDocumentType,
        CallOrder = 11)]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string commonRulesDir;
        private readonly string localRulesDir;
        /// <summary>
        /// Guards rules, fileWatcher and cache for GetDocument, Dispose and OnRulesFileChanged.
        /// </summary>
        private readonly object locker = new object();
        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache cache;

        private CustomTitleFileWatcher fileWatcher;
        private string localRulesFilePath;
        private string commonRulesFilePath;
        /// <summary>
        /// Null means not yet loaded or cleared by a change to the watched file.
        /// </summary>
        private RuleEntry[] rules;
        private string RulesFilePath
        {
            get
            {
                if ((localRulesFilePath == null))
                {
                    // The path is stored before StartFileWatcher runs because StartFileWatcher
                    // reads RulesFilePath itself. Reversing these two lines would recurse without
                    // end.
                    localRulesFilePath = GetLocalRulesFilePath();
                    StartFileWatcher();
                }

                return localRulesFilePath;
            }
        }
        private string CommonFilePath => commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath());
        /// <summary>
        /// Local rules come before common ones, so GetDocument tries a local rule for a process
        /// before any common rule.
        /// </summary>
        private RuleEntry[] Rules => rules ?? (rules = ReadRulesFile(RulesFilePath).Union(ReadRulesFile(CommonFilePath)).ToArray());

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.cache = new RecentFileCache();
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, "CustomTitle_Plugin_CustomRules_Common.properties");
        }
        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "CustomTitle_Plugin_CustomRules.properties");
        }

        /// <summary>
        /// Returns a cached entry if there is one. Otherwise it tries the rules for this process in
        /// file order and returns the first one that yields a non-empty title, or null if none
        /// does.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (locker)
            {
                if (Rules != null)
                {
                    var cached = cache.GetOrClearFromCache(application);
                    if (cached != null) return cached;
                    // Process names are compared without regard to case. A rule whose replacement
                    // pattern does not match is skipped with continue.
                    foreach (var rule in Rules.Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string appTitle = "";
                        string element = "";
                        // With a replacement, the title is the whole window title with each match
                        // replaced by the expanded replacement. For example, pattern "(.*) -
                        // Editor" with "$1" turns "notes.txt - Editor" into "notes.txt". Text
                        // outside the match is kept.
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryGetValueFromGroup(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out var val))
                            {
                                continue;
                            }

                            appTitle = val;
                        }
                        else
                        {
                            // Without a replacement, the first non-empty trimmed capture group is
                            // used. A pattern with no groups, or one that does not match, leaves
                            // appTitle empty, so this rule yields nothing.
                            var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (var i = 1; i < match.Groups.Count; i++)
                                {
                                    appTitle = match.Groups[i].ToString().Trim();
                                    if (!String.IsNullOrEmpty(appTitle)) { break; }
                                }
                            }
                        }

                        // With no document pattern, the document name is the same as the group
                        // name.
                        if (rule.DocumentPattern == null)
                        {
                            element = appTitle;
                        }
                        else
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                if (!TryGetValueFromGroup(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out var val))
                                {
                                    continue;
                                }

                                element = val;
                            }
                            else
                            {
                                // If this match fails, element stays empty, but the rule can still
                                // return a result with an empty document name.
                                var match2 = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (match2.Success && match2.Groups.Count >= 2)
                                {
                                    for (var i = 1; i < match2.Groups.Count; i++)
                                    {
                                        element = match2.Groups[i].ToString().Trim();
                                        if (!String.IsNullOrEmpty(element)) { break; }
                                    }
                                }
                            }
                        }

                        // An empty title moves on to the next matching rule.
                        if ((!String.IsNullOrEmpty(appTitle)))
                        {
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                // A recent file name found through the jump list takes precedence
                                // over the regex-derived document name.
                                var (fileName, triedToRetrieveByForce) = jumpListRecentFileRetriever.GetRecentFilePathDocument(appTitle, application.ProcessId.Value);
                                var retval =
                                new DocumentInfo
                                {
                                    DocumentGroupName = appTitle,
                                    DocumentName = fileName ?? element,
                                    DocumentType = "CustomTitle_Plugin"
                                };

                                // In jump-list mode a result is cached only after a forced
                                // retrieval that either found a file or reports the retry limit as
                                // exceeded. Otherwise nothing is cached, so the next call asks the
                                // jump list again.
                                if (triedToRetrieveByForce)
                                {
                                    if (fileName != null || cache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        cache.Cache(application, retval);
                                    }
                                }
                                return retval;
                            }
                            else
                            {
                                var retval =
                                new DocumentInfo
                                {
                                    DocumentGroupName = appTitle,
                                    DocumentName = element,
                                    DocumentType = "CustomTitle_Plugin"
                                };
                                // Without the jump list, every result is cached.
                                cache.Cache(application, retval);
                                return retval;
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Counts the evaluator calls so the caller can tell "no match" apart from a match that
        /// produced an empty string. Match.Result expands group references such as $1 in the
        /// replacement. On no match, val is the unchanged title and false is returned.
        /// </summary>
        private bool TryGetValueFromGroup(string appWindowTitle, string regEx, string replaceRegEx, out string val)
        {
            var replaceCount = 0;
            val = Regex.Replace(appWindowTitle, regEx, (x) =>
            {
                replaceCount++;
                return x.Result(replaceRegEx);
            });
            return replaceCount > 0;
        }

        public void Dispose()
        {
            // Taken under the lock so that stopping cannot interleave with GetDocument or the
            // change handler.
            lock (locker)
            {
                StopFileWatcher();
            }
        }

        private void StartFileWatcher()
        {
            try
            {
                // Any earlier watcher is detached first, so each instance has at most one active
                // watcher.
                StopFileWatcher();
                fileWatcher = new CustomTitleFileWatcher(RulesFilePath);
                fileWatcher.Changed += OnRulesFileChanged;
                fileWatcher.Start();
            }
            catch (Exception err)
            {
                // If the watcher fails to start, the error is logged and the rules are still used,
                // but edits to the file are not picked up.
                ApplicationLog.WriteError(err);
            }
        }

        private void StopFileWatcher()
        {
            if (fileWatcher != null)
            {
                fileWatcher.Changed -= OnRulesFileChanged;
                fileWatcher.Stop();
                fileWatcher = null;
            }
        }

        /// <summary>
        /// Only the rules are cleared. Cached results stay until the cache itself drops them, and
        /// the common file is reread on the next load without being watched.
        /// </summary>
        private void OnRulesFileChanged(object sender, EventArgs e)
        {
            lock (locker)
            {
                rules = null;
            }
        }

        /// <summary>
        /// A missing file gives empty text and no rules. Any exception is logged and turns into an
        /// empty array, so this method never returns null.
        /// </summary>
        private static RuleEntry[] ReadRulesFile(string filePath)
        {
            try
            {
                string txt = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        txt = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                // Lines starting with "#" are skipped. A line also needs a tab after its first
                // character, so a line that begins with a tab is dropped. Columns used: 0 process,
                // 1 title pattern, 4 document pattern, 6 document replacement, 7 title
                // replacement; columns 2, 3 and 5 are not read. For example, "notepad\t(.*) -
                // Notepad" yields a rule with only a title pattern.
                return txt.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith("#") && x.IndexOfAny("\t".ToCharArray()) > 0)
                    .Select((string x) =>
                    {
                        var lparts = x.Split('\t');
                        return new RuleEntry
                        {
                            ProcessName = lparts[0].Trim(),
                            TitlePattern = lparts[1].Trim(),
                            DocumentPattern = GetFieldValue(lparts, 4),
                            TitleReplacement = GetFieldValue(lparts, 7),
                            DocumentReplacement = GetFieldValue(lparts, 6)
                        };
                    }).ToArray();
            }
            catch (Exception err)
            {
                ApplicationLog.WriteError(err);
                return new RuleEntry[0];
            }
        }

        /// <summary>
        /// Returns null when the column is absent or blank after trimming. GetDocument treats null
        /// as "not set" for patterns and replacements.
        /// </summary>
        internal static string GetFieldValue(string[] array, int index)
        {
            if ((array.Length > index))
            {
                var val = array[index]?.Trim();
                if (val != null && !String.IsNullOrEmpty(val))
                {
                    return val;
                }
            }

            return null;
        }

        /// <summary>
        /// One parsed rule line. The optional fields are null when their columns are missing or
        /// blank.
        /// </summary>
        private class RuleEntry
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }
    }
}
