/*
 * Tests that each report type can be built from the raced sample meet, saved as JSON and loaded
 * back with no change, and rendered as CSV or fixed-width text. The raced competition is built
 * once and shared by every test, and Men500 and Men read from it. The last test writes lane and
 * start-list JSON by hand and loads it through the report Load methods instead.
 */
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Reports;
using OBLAVAN.Tempus.Reports.Csv;
using OBLAVAN.Tempus.Reports.FixedWidth;

namespace OBLAVAN.Tempus.Tests;

[Collection("Env")]
public class ReportsTests
{
   /// <summary>
   /// Lazy builds the competition on first use only, and every test then reads that same instance.
   /// </summary>
   private static readonly Lazy<Competition> _raced = new(() => SampleMeet.Raced());
   private static ProgressionDistance Men500 => _raced.Value.Distance("Senior Men", 500);
   private static ProgressionDivision Men => Men500.Division;

   /// <summary>Saves the report as JSON, loads it back through Load and checks nothing was lost.</summary>
   private static T Reload<T>(T report) where T : Report
   {
      var json = Newtonsoft.Json.JsonConvert.SerializeObject(report);
      // GetTempFileName creates the file; it is deleted before the assert, so a failing comparison
      // leaves no temp file behind.
      var file = Spin.Pillars.FileSystem.OS.OsFile.Parse(System.IO.Path.GetTempFileName());
      file.Write(json);
      var loaded = Report.Load<T>(file);
      file.Delete();
      // Comparing the JSON text before and after the round trip catches any property that Load
      // drops or changes.
      Assert.Equal(json, Newtonsoft.Json.JsonConvert.SerializeObject(loaded));
      return loaded;
   }

   [Fact]
   public void SeedReports_ShowSeedTimesHeatsAndLanes()
   {
      // The first round of the distance is the semi-finals.
      var semi = Men500.Rounds.First();
      var seed = Reload(SeedReport.Generate(semi));
      Assert.Equal(SeedReport.SeedType.Time, seed.SeededBy);
      Assert.Equal("0:41.870", seed.Seeds.Single(x => x.Number == 101).Seed);
      // The first five seeds fill lanes 1 to 5 in order.
      Assert.Equal(new int?[] { 1, 2, 3, 4, 5 }, seed.Seeds.Take(5).Select(x => x.Lane));

      var analysis = Reload(SeedAnalysisReport.Generate(semi));
      Assert.Equal(new[] { "Last Pl/Dst", "Seed Same" }, analysis.Selectors.Select(x => x.ToString()));
      // Seeds come out in skater-number order, 101 to 110.
      Assert.Equal(Enumerable.Range(101, 10), analysis.Seeds.Select(x => x.Number!.Value));
      // serpentine: seeds 1 and 4 share a heat, 2 and 3 the other
      Assert.Equal(analysis.Seeds[0].Heat, analysis.Seeds[3].Heat);
      Assert.Equal(analysis.Seeds[1].Heat, analysis.Seeds[2].Heat);
      Assert.NotEqual(analysis.Seeds[0].Heat, analysis.Seeds[1].Heat);
   }

   [Fact]
   public void RaceResults_CompetitionRoundAndGroup()
   {
      var all = Reload(RaceResultsReport.Generate(_raced.Value));
      var numbers = all.Groups.SelectMany(x => x.Heats).Select(x => x.RaceNumber).ToList();
      // Both lists are sorted before comparing, because the report groups heats; each raced race
      // must appear exactly once.
      Assert.Equal(_raced.Value.Races.Where(x => x.IsRaced).Select(x => x.Number).Order(), numbers.Order());

      var semis = RaceResultsReport.Generate(Men500.Rounds.First());
      Assert.Equal(new[] { "Heat 1 of 2", "Heat 2 of 2" }, semis.Groups.Single().Heats.Select(x => x.Name));
      // Six skaters across both heats are marked Q.
      Assert.Equal(6, semis.Groups.Single().Heats.SelectMany(x => x.Results).Count(x => x.Status == "Q"));
      var dq = semis.Groups.Single().Heats.Single(x => x.Name == "Heat 2 of 2").Results.Last();
      // The disqualified 104 is listed last in his heat, with no finish place.
      Assert.Equal((null, 104, "DQ"), (dq.FinishPlace, dq.SkaterNumber, dq.Status));

      // A report built from one group holds that group's six A finalists.
      var final = RaceResultsReport.Generate(Men500.Rounds.Last().Groups.First());
      Assert.Equal(new[] { 101, 102, 103, 105, 106, 108 }, final.Groups.Single().Heats.Single(x => x.Name == "A Final").Results.Select(x => x.SkaterNumber));
   }

   [Fact]
   public void ResultsExport_OneRowPerResult()
   {
      var export = Reload(RaceResultsExport.Generate(_raced.Value));
      Assert.Equal(_raced.Value.Races.Sum(x => x.Results.Count), export.Races.Count);
      // The export has one row per result, 49 in all.
      Assert.Equal(49, export.Races.Count);
      // The export joins tags with a bare comma, while the CSV analysis below shows "Rookie,
      // Local".
      Assert.Contains(export.Races, x => x.SkaterNumber == 107 && x.Tags == "Rookie,Local");
   }

   [Fact]
   public void DistanceClassifications_RankPlacesPointsAndSanctions()
   {
      var classification = Reload(DistanceClassificationReport.Generate(Men500));
      // Ranks run from 1 to 10 with no ties.
      Assert.Equal(Enumerable.Range(1, 10), classification.Rows.Select(x => x.Rank!.Value));
      var dq = classification.Rows.Single(x => x.SkaterNumber == 104);
      // 104 ranks 10th, with DQ as his first-round result and 0 points.
      Assert.Equal((10, "DQ", 0m), (dq.Rank!.Value, dq.RoundResults[0], dq.Points!.Value));
      // Ranks 7 and 8 come from places 1 and 2 in the B final.
      Assert.Equal(new[] { "B1", "B2" }, classification.Rows.Where(x => x.Rank is 7 or 8).Select(x => x.RoundResults[1]));

      var analysis = Reload(DistanceClassificationAnalysisReport.Generate(Men500));
      // Points follow the schedule 10, 8, 6, 5, 4, 3, 2, 1, and the last two get 0.
      Assert.Equal(new[] { 10m, 8m, 6m, 5m, 4m, 3m, 2m, 1m, 0m, 0m }, analysis.Rows.Select(x => x.Points!.Value));

      var combined = Reload(CombinedDistanceClassificationReport.Generate(Men500));
      // The winner's factors are 10 points, place 1 in each round, and a time of 0:42.070.
      Assert.Equal("10, 1, 1, 0:42.070", string.Join(", ", combined.Rows[0].Factors));
   }

   [Fact]
   public void OverallReports_SumBothDistances()
   {
      var overall = Reload(OverallClassificationAnalysisReport.Generate(Men, Men.Rules.Value.OverallClassification));
      // The overall leader has 20 points from two wins of 10, a rank sum of 2 from ranks 1 and 1,
      // and the same best time.
      Assert.Equal("20, 2, 1, 1, 0:42.070", string.Join(", ", overall.Rows[0].Factors));
      // 102 and 103 tie on points and summed ranks; the look-back of combined ranks decides
      Assert.Equal(new[] { 102, 103 }, overall.Rows.Where(x => x.Rank is 2 or 3).Select(x => x.SkaterNumber));

      var points = Reload(OverallPointsReport.Generate(_raced.Value));
      var women = points.Divisions.Single(x => x.Name == "Junior Women");
      Assert.Equal(new[] { 500, 1000 }, women.Distances);
      // The Junior Women winner earns 5 points on each distance.
      Assert.Equal(new[] { 5m, 5m }, women.Skaters.Single(x => x.Rank == 1).Points);

      var times = Reload(TimeClassificationReport.Generate(_raced.Value));
      var men1000 = times.Divisions.Single(x => x.Name == "Senior Men").Distances.Single(x => x.Meters == 1000);
      // 86510 ms is 1:26.510, the winning 1000 m time for 101.
      Assert.Equal((1, 101, TimeSpan.FromMilliseconds(86510)), (men1000.Skaters[0].Rank, men1000.Skaters[0].Number, men1000.Skaters[0].Time));

      var card = Reload(TimerCardReport.Generate(Men500.Rounds.Last().Races.Single(x => x.Group.Letter == 'A')));
      // The A final timer card has six ordinal slots, one per skater.
      Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "5th", "6th" }, card.Skaters.Select(x => x.Nth));
   }

   [Fact]
   public void CsvAndFixedWidth_RenderTheRows()
   {
      var results = RaceResultsReport.Generate(Men500.Rounds.First());
      var heat = results.Groups.Single().Heats.Last();
      // The result row is copied with Points set to 5 and put back, which changes only this
      // report.
      heat.Results[0] = heat.Results[0] with { Points = 5 };
      var lines = ((ICsvReport)results).Render().Split(Environment.NewLine);
      // the points column stays, empty or not, so the status lines up on every row of the heat
      Assert.EndsWith(",5,Q", lines.Single(x => x.StartsWith($"1,{heat.Results[0].SkaterNumber},")));
      // The DQ row has an empty points column followed by the DQ status.
      Assert.Contains(",104,\"Dmitri Ekholm\",0:42.930,\"Lakeview Skating Club\",,DQ", lines);
      var analysis = ((ICsvReport)DistanceClassificationAnalysisReport.Generate(Men500)).Render().Split(Environment.NewLine);
      // The header row ends with a trailing comma.
      Assert.Equal("Rank,No,Name,Affil,Skater Status,Points,Last Rnd/Dst,Last Grp/Dst,Back Pl/Dst,Time/Dst,", analysis.Single(x => x.StartsWith("Rank,")));
      Assert.StartsWith("7,107,\"G. Holm\",\"Northside Speed Club\",\"Rookie, Local\",2,", analysis.Single(x => x.StartsWith("7,")));
      var export = RaceResultsExport.Generate(_raced.Value);
      // The rendered text has 1 header line, 49 result rows and 30 distance rows, 80 lines in all
      // once the final newline is trimmed.
      Assert.Equal(1 + 49 + 30, ((ICsvReport)export).Render().Trim().Split(Environment.NewLine).Length);
      Assert.Equal(30, export.Distances.Count);

      IFixedWidthReport seeds = SeedAnalysisReport.Generate(Men500.Rounds.First());
      // Render(true) starts with a title, while plain Render starts with the column row.
      Assert.StartsWith("Seed Report", seeds.Render(true));
      var rows = seeds.Render().Split(Environment.NewLine);
      Assert.Equal("#    Grp  Heat  Last Pl/Dst   Seed Same", rows[0]);
      // The regex allows any padding, and the heat and last-place digits are not fixed.
      Assert.Matches(@"^101\s+A\s+\d\s+\d\s+-\s+0:41\.870$", rows[1]);
   }

   [Fact]
   public void LaneAndStartList_LoadedThenRendered()
   {
      var file = Spin.Pillars.FileSystem.OS.OsFile.Parse(System.IO.Path.GetTempFileName());
      file.Write(@"{ 'RoundName': 'Semi-Finals', 'FileName': 'Lanes', 'SeedSources': [ { 'Abbreviation': 'Seed', 'Description': 'Seed Time' } ],
         'Seeds': [ { 'Number': 102, 'Name': 'Bruno Carver', 'Position': 2, 'Seeds': [ '0:42.150' ], 'Group': 'A', 'Heat': 1 },
                    { 'Number': 101, 'Name': 'Adam Berg', 'Position': 1, 'Seeds': [ '0:41.870' ], 'Group': 'A', 'Heat': 1, 'Comment': 'moved' } ] }".Replace('\'', '"'));
      var lanes = LaneReport.Load(file);
      // Load reads this JSON as a lane analysis report and keeps its FileName.
      Assert.Equal((ReportType.LaneAnalysis, "Lanes"), (lanes.Type, lanes.FileName));
      Assert.Equal("101, Adam Berg, 1, 0:41.870, A, 1, moved", new CsvLaneReport(lanes).Generate().Split(Environment.NewLine)[4]);
      var fixedWidth = new FixedWidthLaneReport(lanes).Generate().Split(Environment.NewLine);
      Assert.Equal("#    Pos          SeedGrp  Heat", fixedWidth[0]);
      // The columns have fixed widths, so the seed time and group letter run together with no
      // space between them.
      Assert.Equal("101  1        0:41.870A    1  moved", fixedWidth.Single(x => x.StartsWith("101")));

      // The same temp file is written again for the start list and deleted once it has been
      // loaded.
      file.Write(@"{ 'CompetitionName': 'Sample', 'RoundName': 'Semi-Finals', 'Groups': [ { 'Name': 'Group A', 'DirectQualifiers': 2, 'ExtraQualifiers': 2,
         'Races': [ { 'Name': 'Heat 1', 'Assignments': [ { 'Position': 1, 'SkaterNumber': 101, 'SkaterName': 'Adam Berg', 'SkaterAffiliation': 'NSC' } ] } ] } ] }".Replace('\'', '"'));
      var start = StartListReport.Load(file);
      file.Delete();
      Assert.Equal(ReportType.StartList, start.Type);
      // A group with 2 extra qualifiers renders as "Group A+(2)", and name and affiliation are
      // quoted.
      Assert.Equal(new[] { "Sample", "Semi-Finals", "Start List", "", "Group A+(2)", "Heat 1", "1,101,\"Adam Berg\",\"NSC\"", "" },
         new CsvStartListReport(start).Generate().Split(Environment.NewLine)[..8]);
   }
}
