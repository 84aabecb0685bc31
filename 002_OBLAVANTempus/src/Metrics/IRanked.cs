/*
 * Contract for anything that holds a skater ranking: a stored list and a computed list, an
 * override flag, reset and recalculation hooks, and a classification report.
 */
using Spin.Pillars.FileSystem;
using System.Collections.Generic;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Reports;

namespace OBLAVAN.Tempus.Metrics
{
    public interface IRanked
    {
        List<ComputedSkaterRank> Ranking { get; }
        List<ComputedSkaterRank> ComputedRanking { get; }

        bool IsOverridden { get; set; }

        void Reset();
        void Recalculate();

        void PostProcessChanges();

        Report GenerateClassificationReport();
    }
}
