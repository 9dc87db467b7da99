using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Parsed automatic destination file with corresponding last timestamp
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        /// <summary>
        /// Parsed automatic destination file
        /// </summary>
        public AutomaticDestination AutomaticDestination { get; }
        
        /// <summary>
        /// Last timestamp
        /// </summary>
        public DateTime Timestamp { get; }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="automaticDestination">Parsed automatic destination file</param>
        /// <param name="timestamp">Last timestamp</param>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            // Both values are set only here and exposed without setters, so the parsed list and
            // its timestamp stay paired for the object's lifetime. A null destination is stored as
            // given, without checking.
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }
    }
}
