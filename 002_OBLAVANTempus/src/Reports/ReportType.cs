/*
 * Names the report output formats and the report kinds: cards and analyses before a race, results
 * and classifications after it, and lists of events, skaters, infringements and seeds.
 */
using Spin.Pillars.FileSystem;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Reports.FixedWidth;

namespace OBLAVAN.Tempus.Reports
{
    public enum ReportFormat
    {
        Csv,
        Pdf,
        Json,
        Html,
        Excel,
    }

    public enum ReportType
    {
        TimerCard,
        JudgesCard,
        LaneAnalysis,
        SeedAnalysis,
        StartList,

        RaceResults,
        DistanceClassification,
        CombinedDistanceClassification,
        TimeClassification,
        OverallClassification,
        OverallPoints,

        AllResults,
        EventList,
        SkaterList,
        Infringement,
        Seed,
    }
}
