/*
 * Splits one ordered skater list across several groups in sequence, each group taking as many as
 * its races hold.
 */
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Formats.Progression;

    public static class ProgressionGroupExtensions
    {
        public static void Seed(this IEnumerable<ProgressionGroup> source, ProgressionGroup from, IEnumerable<Skater> skaters)
        {
            var list = skaters.ToList();
            foreach (var item in source)
            {
                item.Seed(list.Take(item.NumberOfSkaters));
                // Drops the skaters just seeded, so the next group takes from those left.
                list.Remove(item.Skaters);
            }
        }
    }
