/*
 * Base for a race within an event, holding its number, name, results and scratch flag and
 * serializing all four. A race counts as raced once it has any result. Its static helpers spread
 * seeded entries across races in serpentine order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public abstract class Race : ISerializable
    {
        public abstract Event Event { get; }

        public int Number { get; set; }

        public virtual string Name { get; set; }

        public List<RaceResult> Results { get; private set; } = new();

        public bool IsScratched { get; set; }

        public bool IsRaced => Results.Any();

        public abstract IEnumerable<Skater> Skaters { get; }

        protected Race() { }

        /// <summary>
        /// Maps a seed rank starting at 1 to a race index starting at 0. The pattern repeats every
        /// 2 × races ranks, and races must be at least 1. Example with three races: ranks 1 to 7
        /// give 0, 1, 2, 2, 1, 0, 0, the same order as the serpentine seeding in MeetExtensions.
        /// </summary>
        public static int ComputeRaceBySerpentine(int rank, int races)
        {
            return Math.Abs((((rank - 1) % (races * 2)) / races) * (races + 1) - ((rank - 1) % races) - 1) - 1;
        }

        /// <summary>
        /// Reorders the items without splitting them, race 0's entries first. OrderBy is stable, so
        /// a better rank stays ahead within a race. Example: seven items across three races come
        /// out in rank order 1, 6, 7, 2, 5, 3, 4.
        /// </summary>
        public static IEnumerable<T> DistributeBySerpentine<T>(IEnumerable<T> items, int races)
        {
            return items.Select((item, index) => (item, rank: index + 1)).OrderBy(x => ComputeRaceBySerpentine(x.rank, races)).Select(x => x.item);
        }

        public virtual void SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(Number), Number);
            json.Write(nameof(Name), Name);
            json.Write(nameof(Results), Results);
            json.Write(nameof(IsScratched), IsScratched);
        }

        public virtual void Deserialize(JsonDeserializer json)
        {
            Number = json.Read<int>(nameof(Number));
            Name = json.Read<string>(nameof(Name));
            Results = json.Read<List<RaceResult>>(nameof(Results));
            IsScratched = json.Read<bool>(nameof(IsScratched));
        }
    }
}
