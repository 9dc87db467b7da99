using System;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Looks up the hidden strings (COM member names) the importer uses. The hidden strings are not
    /// in this source, so this decodes nothing.
    /// </summary>
    internal static class StringResources
    {
        internal static string Localize(int id)
        {
            throw new NotSupportedException("The hidden string " + id + " is not in this source.");
        }
    }

    /// <summary>
    /// Looks up the hidden constants (category colour values). The hidden constants are not in this
    /// source, so this decodes nothing.
    /// </summary>
    internal static class ConstantLoader
    {
        internal static int GetInt(int id)
        {
            throw new NotSupportedException("The hidden constant " + id + " is not in this source.");
        }
    }
}
