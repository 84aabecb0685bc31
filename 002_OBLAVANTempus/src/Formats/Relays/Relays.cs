/*
 * Plain data classes for relays: a round holds a list of races and each race points back to its
 * round, while an event holds its teams and each team points back to its event and lists its
 * skaters.
 */
using System.Collections.Generic;

namespace OBLAVAN.Tempus.Formats.Relays
{
    public class RelayEvent
    {
        public List<RelayTeam> Teams { get; set; }
    }

    public class RelayRace
    {
        public RelayRound Round { get; set; }
    }

    public class RelayRound
    {
        public List<RelayRace> Races { get; set; }
    }

    public class RelayTeam
    {
        public RelayEvent Event { get; set; }
        public string Name { get; set; }
        public List<Skater> Skaters { get; set; }
    }
}
