/*
 * Formats skate times and seeds skaters into progression races. Linear seeding fills the races in
 * order, giving each its NumberOfSkaters from the front of the list. Serpentine seeding deals
 * skaters one at a time back and forth across the races, ignoring race size. Both add to each
 * race's existing SkaterAssignments without clearing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.Formats.Progression;

namespace OBLAVAN.Tempus
{
    public static class MeetExtensions
    {
        public static string ToSkateResult(this TimeSpan time)
        {
            // Example: 83.4567 seconds gives "1:23.456". Minutes are not padded, and hours are
            // dropped, so a time of an hour or more loses them.
            return time.ToString(@"m\:ss\.fff");
        }

        public static void DistributeTo(this IEnumerable<Skater> skaters, IEnumerable<ProgressionRace> to, SeedingStyle seedingStyle)
        {
            switch (seedingStyle)
            {
                case SeedingStyle.Linear:
                    DistributeLinearTo(skaters, to);
                    break;
                case SeedingStyle.Serpentine:
                    DistributeSerpentineTo(skaters, to);
                    break;
                default:
                    throw new NotSupportedException(seedingStyle.ToString());
            }
        }

        private static void DistributeLinearTo(IEnumerable<Skater> skaters,  IEnumerable<ProgressionRace> to)
        {
            var queue = skaters.ToQueue();

            foreach (var race in to)
            {
                // Earlier races take the front of the queue, so the top seeds land in the first
                // race; skaters still queued after the last race stay unassigned.
                race.SkaterAssignments.AddRange(queue.Dequeue(race.NumberOfSkaters).Select(x => new SkaterAssignment(x, race)));
            }
        }

        private static void DistributeSerpentineTo(IEnumerable<Skater> skaters, IEnumerable<ProgressionRace> to)
        {
            var races = to.ToList();

            // A single race takes every skater whatever its size, and never enters the turnaround
            // logic below.
            if (races.Count == 1)
            {
                var race = races.First();

                foreach (var skater in skaters)
                {
                    race.SkaterAssignments.Add(new SkaterAssignment(skater, race));
                }

                return;
            }

            var queue = skaters.ToQueue();

            bool increment = false;
            int current = 0;
            int last = races.Count - 1;

            while (queue.Count > 0)
            {
                var race = races[current];

                var skater = queue.Dequeue();

                race.SkaterAssignments.Add(new SkaterAssignment(skater, race));

                // When increment is true, the dealing moves back toward race 0. Each end race
                // takes two skaters in a row before the direction flips. Example with three races
                // and seven skaters: they go to races 0, 1, 2, 2, 1, 0, 0.
                if (increment)
                {
                    if (current == 0)
                        increment = !increment;
                    else
                        current--;
                }
                else if (current == last)
                {
                    increment = !increment;
                }
                else
                {
                    current++;
                }
            }
        }
    }
}
