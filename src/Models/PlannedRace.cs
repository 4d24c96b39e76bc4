using System;

namespace Ixnenex.Plugin.Models
{
    /// <summary>
    /// A race with a known start, from one of the rating platforms; the earliest future one is
    /// published as the next race.
    /// </summary>
    public class PlannedRace
    {
        public DateTime StartUtc { get; set; }
        public string Name { get; set; } = "";
        /// <summary>"LFM" or "SimGrid".</summary>
        public string Source { get; set; } = "";
    }
}
