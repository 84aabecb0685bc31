/*
 * Tests ranking on the Senior Men 500 m distance of the raced sample meet: hand-set overrides and
 * how they change division totals, upgrading version-3 round settings to metric selectors, and
 * SkaterRankMetrics ordering skaters by a list of ranking factors. Ranking factors are compared in
 * order, so a later factor only separates skaters who tie on every earlier one.
 */
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.IO.v3;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Tests;

[Collection("Env")]
public class RankingTests
{
   [Fact]
   public void Override_ResetAndRecalculate()
   {
      var distance = SampleMeet.Raced().Distance("Senior Men", 500);
      var division = distance.Division;
      IRanked ranked = distance;
      // adam and bruno are the computed first and second places before any override.
      var adam = distance.Ranking[0].Skater;
      var bruno = distance.Ranking[1].Skater;

      // IsOverridden is set before the edits so that Recalculate keeps the hand-set order. Ranks
      // are swapped and the list is reversed so that Rank values and list order agree.
      ranked.IsOverridden = true;
      (ranked.Ranking[0].Rank, ranked.Ranking[1].Rank) = (2, 1);
      ranked.Ranking.Reverse(0, 2);
      ranked.Recalculate();

      Assert.Equal((1, 10m), (distance.RankingBySkater[bruno].Rank, distance.GetPoints(bruno)));
      Assert.Equal((2, 8m), (distance.RankingBySkater[adam].Rank, distance.GetPoints(adam)));
      // ComputedRanking still puts adam first, so the override does not replace the computed
      // result.
      Assert.Equal(adam, distance.ComputedRanking[0].Skater);
      // Bruno's overall total falls from 16 to 14 once the override is removed, a difference of 2,
      // which matches the 10 versus 8 points on this distance.
      Assert.Equal(16m, division.OverallRankingBySkater[bruno].Points);

      ranked.IsOverridden = false;
      // With the override cleared, Reset puts the computed order back before Recalculate runs.
      ranked.Reset();
      ranked.Recalculate();
      Assert.Equal((1, 10m), (distance.RankingBySkater[adam].Rank, distance.GetPoints(adam)));
      Assert.Equal(14m, division.OverallRankingBySkater[bruno].Points);
   }

   [Fact]
   public void RankingFactor_UpgradesVersion3RoundSettings()
   {
      // Single quotes are swapped for double quotes afterwards, so the verbatim string needs no
      // escaping.
      var json = @"{ 'Type': 'RoundSettings', 'Version': 3, 'Content': {
         'Seeding': [ { 'Level': 'National', 'Metric': 'Time', 'Distance': 500 }, { 'Randomize': true } ],
         'LanePosition': [ { 'Level': 'Distance', 'Metric': 'Place', 'Aggregate': 'Composite' } ],
         'DirectQualifiers': [ { 'Level': 'Race', 'Metric': 'Block', 'Aggregate': 'Best' } ],
         'ExtraQualifiers': [ { 'Level': 'Event', 'Metric': 'Points' }, { 'Level': 'Competition', 'Metric': 'Qualifier' } ] } }".Replace('\'', '"');

      // Upgrade maps the version-3 names. National Time becomes Distance SeedTime and keeps the
      // 500, Place Composite becomes FinishPlace Last, Race Block Best becomes Round Group Best,
      // and both the Event and Competition levels become Division. A Randomize entry becomes the
      // Random selector.
      var settings = JsonDeserializer.Parse<RoundSettings>(json);

      static string Of(MetricSelector x) => $"{x.Level} {x.Metric} {x.Aggregate} [{x.Distance}]";
      Assert.Equal("Distance SeedTime  [500]", Of(settings.Seeding[0]));
      Assert.Equal("Random", settings.Seeding[1].ToString());
      Assert.Equal("Distance FinishPlace Last []", Of(settings.LanePosition[0]));
      Assert.Equal("Round Group Best []", Of(settings.DirectQualifiers[0]));
      Assert.Equal(new[] { (MetricLevel.Division, MetricType.Points), (MetricLevel.Division, MetricType.Qualifier) },
         settings.ExtraQualifiers.Select(x => (x.Level!.Value, x.Metric!.Value)));
      // Place at National level has no upgrade, so it throws NotSupportedException.
      Assert.Throws<NotSupportedException>(() => new RankingFactor(RankingLevel.National, RankingMetric.Place).Upgrade());
      // Changing the Event Points entry into a Round-level Time factor with Composite aggregation
      // must make parsing fail.
      Assert.ThrowsAny<Exception>(() => JsonDeserializer.Parse<RoundSettings>(json.Replace("\"Event\"", "\"Round\"").Replace("\"Points\" }", "\"Time\", \"Aggregate\": \"Composite\" }")));
   }

   [Fact]
   public void SkaterRankMetrics_RanksARacedDistance()
   {
      var distance = SampleMeet.Raced(Round.Final).Distance("Senior Men", 500);
      var factors = new[]
      {
         new RankingFactor(RankingLevel.Distance, RankingMetric.Block),
         new RankingFactor(RankingLevel.Distance, RankingMetric.Sanction),
         new RankingFactor(RankingLevel.Distance, RankingMetric.Place),
         new RankingFactor(RankingLevel.Distance, RankingMetric.Time),
         new RankingFactor(RankingLevel.Distance, RankingMetric.Points),
         new RankingFactor(RankingLevel.Distance, RankingMetric.Place) { Aggregate = RankingAggregate.Composite },
      };

      // The factors in order are block, sanction, place, time, points and composite place.
      var ranked = SkaterRankMetrics.Compute(distance.Skaters, factors, distance).ToList();

      // every skater reached the finals; the DQ sorts last, then best place, then fastest time
      Assert.Equal(new[] { 101, 102, 107, 103, 108, 105, 106, 109, 110, 104 }, ranked.Select(x => x.Skater.Number!.Value));
      // The disqualified skater, sorted last, has a sanction value of 2.
      Assert.Equal(2, ranked.Last().Factors[1].value);
      // The second-ranked skater has 8 points.
      Assert.Equal(8m, ranked[1].Factors[4].value);
      // places 1 (semi-final) and 1 (final), three bits each
      Assert.Equal((long)(1 << 3 | 1), ranked[0].Factors[5].value);

      // Only the first five factors are compared, so the composite place stays out of the check.
      var loaded = JsonDeserializer.Parse<SkaterRankMetrics>(JsonSerializer.Serialize(ranked[1], version: Competition.SERIALIZATION_VERSION));
      // points come back as a JSON float; a composite place comes back as int
      Assert.Equal(ranked[1].Factors.Take(5).Select(x => x.value), loaded.Factors.Take(5).Select(x => x.value));
   }

   [Fact]
   public void SkaterRankMetrics_SkatersOutOfTheLastRound()
   {
      // 104 is disqualified in his semi-final and races no final; 101 wins the A final, 107 the B final
      var distance = SampleMeet.Raced().Distance("Senior Men", 500);

      // without a current race each skater's own race from his furthest round counts
      var places = SkaterRankMetrics.Compute(distance.Skaters, new RankingFactor(RankingLevel.Race, RankingMetric.Place), distance).ToList();
      // 101 and 107 both get place 1, each from the final he won.
      Assert.Equal((1, 1), ((int?)places.Single(x => x.Skater.Number == 101).Factors[0].value, (int?)places.Single(x => x.Skater.Number == 107).Factors[0].value));

      // no points in the final compares as 0 points against the finalists' points
      var points = SkaterRankMetrics.Compute(distance.Skaters, new RankingFactor(RankingLevel.Round, RankingMetric.Points), distance.Rounds.Last()).ToList();
      // At Round level, 101 ranks first and 104 ranks last, since 104 has no final.
      Assert.Equal((101, 104), (points.First().Skater.Number, points.Last().Skater.Number));
   }
}
