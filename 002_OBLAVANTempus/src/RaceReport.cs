/*
 * Pairs a race with a report and throws ArgumentNullException if either is null. Both stay fixed
 * once constructed.
 */
using System;
using OBLAVAN.Tempus.Reports;

namespace OBLAVAN.Tempus
{
    public class RaceReport
    {
        public Race Race { get; }

        public Report Report { get; }

        public bool IsPublished { get; }

        public RaceReport(Race race, Report report)
        {
            Race = race ?? throw new ArgumentNullException(nameof(race));
            Report = report ?? throw new ArgumentNullException(nameof(report));
        }
    }
}
