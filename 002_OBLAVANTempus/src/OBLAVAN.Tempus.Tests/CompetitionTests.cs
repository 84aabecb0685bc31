/*
 * Runs the sample meet through the library end to end. Each test imports the sample workbook
 * through SampleMeet, then seeds, records and processes races. The tests check places, qualifiers,
 * rankings and points, saving and loading, Simulate and official times.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using OBLAVAN.Tempus.Formats.Progression;
using Lynx = OBLAVAN.FinishLynx;

namespace OBLAVAN.Tempus.Tests;

/// <summary>
/// Tests in the "Env" collection do not run in parallel with each other, because Env holds
/// process-wide static settings such as Env.Random.
/// </summary>
[Collection("Env")]
public class CompetitionTests
{
   /// <summary>
   /// Reads Number with .Value, so a skater without a number throws.
   /// </summary>
   private static int[] Numbers(IEnumerable<Skater> skaters) => skaters.Select(x => x.Number!.Value).ToArray();

   /// <summary>
   /// Looks the sanction up by abbreviation in the rules of the race's round, so each test uses the
   /// code instance those rules own.
   /// </summary>
   private static SanctionCode Code(ProgressionRace race, string abbreviation) => race.Round.Rules.Value.Sanctions[abbreviation];

   [Fact]
   public void Import_ReadsEventsSkatersAndRoundsFromTheSample()
   {
      var competition = SampleMeet.Import();

      Assert.Equal(new[] { "Senior Men", "Junior Women" }, competition.Divisions.Select(x => x.Name));
      var men500 = competition.Distance("Senior Men", 500);
      // The Senior Men 500 m has a semi-final as event 1 and a final as event 3.
      Assert.Equal(new[] { (Round.SemiFinal, 1), (Round.Final, 3) }, men500.Rounds.Select(x => (x.Type, x.Number)));
      Assert.Equal(new[] { 101, 102 }, men500.Rounds[Round.SemiFinal].Races.Select(x => x.Number).Order());
      // The final splits into two groups, of six and four skaters.
      Assert.Equal(new[] { 6, 4 }, men500.Rounds[Round.Final].Groups.Select(x => x.NumberOfSkaters));
      Assert.Equal(new[] { (Round.Final, 5) }, competition.Distance("Junior Women", 1000).Rounds.Select(x => (x.Type, x.Number)));

      var dmitri = competition.Skaters.Single(x => x.Number == 104);
      Assert.Equal("Lakeview Skating Club", dmitri.Club.Name);
      Assert.Equal(new[] { "Rookie" }, dmitri.Tags);
      // Seed times are keyed by distance in meters.
      Assert.Equal(TimeSpan.FromMilliseconds(42730), dmitri.SeedTimes[500]);
      Assert.Equal(new DateTime(2001, 1, 9), dmitri.DateOfBirth);
      var adam = competition.Skaters.Single(x => x.Number == 101);
      Assert.Equal("100101", adam.Affiliations.Single(x => x.Organization == competition.Presets.Organizations.USSpeedskating).ID);
      Assert.Equal(new[] { "Rookie", "Local" }, competition.Skaters.Single(x => x.Number == 107).Tags);
   }

   [Fact]
   public void Import_ABadRowGivesItsRowError()
   {
      using var stream = new System.IO.MemoryStream();
      // The workbook is copied into a memory stream, so the edit never touches the sample file.
      using (var source = SampleMeet.Workbook.OpenRead())
         source.CopyTo(stream);
      using (var document = SpreadsheetDocument.Open(stream, true))
      {
         // The gender of the second skater (sheet row 4) becomes "Q".
         var part = document.WorkbookPart!;
         var strings = part.SharedStringTablePart!.SharedStringTable;
         // A new shared string "Q" is appended, so its index is the last one.
         strings.AppendChild(new SharedStringItem(new Text("Q")));
         var sheetId = part.Workbook.Sheets!.Elements<Sheet>().Single(x => x.Name == "Skaters").Id!.Value!;
         var cell = ((WorksheetPart)part.GetPartById(sheetId)).Worksheet.Descendants<Cell>().Single(x => x.CellReference == "D4");
         // Points the cell at the new string, whose index is the table count minus one.
         cell.CellValue = new CellValue(strings.Elements<SharedStringItem>().Count() - 1);
      }
      // Closing the document writes the edit into the stream; rewinding lets LoadXml read it from
      // the start.
      stream.Position = 0;

      var error = Assert.ThrowsAny<Exception>(() => { Competition.LoadXml(stream, Env.DefaultsDirectory); });
      // The error counts skater rows from 1, so sheet row 4 reports as row 2.
      Assert.Equal("Error on row 2: Gender 'Q' in invalid", error.Message);
   }

   [Fact]
   public void SeedFirstRounds_SerpentineBySeedTimeWithLanes()
   {
      var competition = SampleMeet.Import();
      competition.Format().SeedFirstRounds();

      var semis = competition.Distance("Senior Men", 500).Rounds[Round.SemiFinal];
      // Seed times rise with the skater number: ranks 1, 4, 5, 8, 9 go to one heat, the rest to the other.
      Assert.Equal(new[] { new[] { 101, 104, 105, 108, 109 }, new[] { 102, 103, 106, 107, 110 } },
         semis.Races.Select(x => Numbers(x.SkaterAssignments.OrderBy(a => a.Position).Select(a => a.Skater))).OrderBy(x => x[0]));
      // Lanes in each heat are the positions 1 to 5, with no gaps.
      Assert.All(semis.Races, x => Assert.Equal(new[] { 1, 2, 3, 4, 5 }, x.SkaterAssignments.Select(a => a.Position)));
      Assert.Equal(new[] { 201, 202, 203, 204, 205 }, Numbers(competition.Distance("Junior Women", 1000).Rounds.Single().Races.Single().Skaters));
      // Ranks 1 to 6 over three races snake 0, 1, 2, 2, 1, 0.
      Assert.Equal(new[] { 0, 1, 2, 2, 1, 0 }, Enumerable.Range(1, 6).Select(x => Race.ComputeRaceBySerpentine(x, 3)));
   }

   [Fact]
   public void ProcessResults_PlacesTiesSanctionsAndQualifiers()
   {
      var competition = SampleMeet.Import();
      competition.Format().SeedFirstRounds();
      // Ordering by the lowest skater number makes races[0] the heat of 101.
      var races = competition.Distance("Senior Men", 500).Rounds[Round.SemiFinal].Races.OrderBy(x => x.Skaters.Min(s => s.Number)).ToList();

      // Heat of 101: 105 and 108 tie, 109 does not finish.
      SampleMeet.Record(races[0], x => TimeSpan.FromSeconds(x.Number switch { 101 => 42, 104 => 42.5, 109 => 42.1, _ => 43 }));
      // The DNF on 109 takes away the place its 42.1 would have earned.
      races[0].Results.Single(x => x.Skater.Number == 109).Sanctions.Add(new Sanction(Code(races[0], "DNF")));
      races[0].ProcessResults();

      var first = races[0].Results.ToDictionary(x => x.Skater.Number!.Value);
      // The tied pair share third place, and 109 gets no place.
      Assert.Equal(new int?[] { 1, 2, 3, 3, null }, new[] { 101, 104, 105, 108, 109 }.Select(x => first[x].FinishPlace));
      Assert.Null(first[109].OfficialTime);
      // The expected time is 0.2 s over the 42 s passed to Record.
      Assert.Equal(TimeSpan.FromSeconds(42.2), first[101].OfficialTime);
      // The heat's direct qualifiers are its first two, before the other heat is raced.
      Assert.Equal(new[] { 101, 104 }, Numbers(first.Values.Where(x => x.IsDirectQualifier).Select(x => x.Skater)).Order());

      SampleMeet.Record(races[1]);
      races[1].ProcessResults();

      var all = races.SelectMany(x => x.Results).ToList();
      // Two direct qualifiers come from each heat.
      Assert.Equal(new[] { 101, 102, 103, 104 }, Numbers(all.Where(x => x.IsDirectQualifier).Select(x => x.Skater)).Order());
      // The next fastest: the tied 105 and 108 (43.0) ahead of 106 (43.34).
      Assert.Equal(new[] { 105, 108 }, Numbers(all.Where(x => x.IsExtraQualifier).Select(x => x.Skater)).Order());
   }

   [Fact]
   public void ProcessResults_RanksTheFinalAndAwardsPoints()
   {
      var competition = SampleMeet.Import();
      competition.Format().SeedFirstRounds();
      var distance = competition.Distance("Junior Women", 500);
      var race = distance.Rounds.Single().Races.Single();

      // 202 and 203 tie on 47 s; the rest race their seed times.
      SampleMeet.Record(race, x => TimeSpan.FromSeconds(x.Number is 202 or 203 ? 47 : x.SeedTimes[500].TotalSeconds));
      race.Results.Single(x => x.Skater.Number == 205).Sanctions.Add(new Sanction(Code(race, "DNF")));
      race.ProcessResults();

      // The tied pair share 2 and the next place is 4, not 3; the DNF skater has no place.
      Assert.Equal(new int?[] { 1, 2, 2, 4, null }, race.Results.OrderBy(x => x.Skater.Number).Select(x => x.FinishPlace));
      // The "Direct Final" table brings its own rules and points: 5, 3, 2, 1, 0.
      Assert.Equal(new (int, int?, decimal?)[] { (201, 1, 5), (202, 2, 3), (203, 2, 3), (204, 4, 1), (205, 5, 0) },
         distance.Ranking.OrderBy(x => x.Skater.Number).Select(x => (x.Skater.Number!.Value, x.Rank, x.Points)));
      // The overall points for 201 equal its 5 on this distance, the only one the test races.
      Assert.Equal(5m, distance.Division.OverallRanking.Single(x => x.Skater.Number == 201).Points);
   }

   [Fact]
   public void Seed_LaterRoundTakesTheQualifiersAndExcludesTheSanctioned()
   {
      var competition = SampleMeet.Import();
      competition.Format().SeedFirstRounds();
      var distance = competition.Distance("Senior Men", 500);
      var semis = distance.Rounds[Round.SemiFinal].Races.OrderBy(x => x.Skaters.Min(s => s.Number)).ToList();
      foreach (var race in semis)
      {
         SampleMeet.Record(race);
         // Only one heat holds 104, so FirstOrDefault and ?. skip the other heat.
         race.Results.FirstOrDefault(x => x.Skater.Number == 104)?.Sanctions.Add(new Sanction(Code(race, "DQ")));
         race.ProcessResults();
      }

      var finals = distance.Rounds[Round.Final];
      // The final is seeded only after both heats are processed, so it can read every qualifier.
      finals.Seed();

      // Direct: 101, 105 and 102, 103; extra: the faster third places 106 and 108.
      var a = finals.Groups.Single(x => x.Letter == 'A').Races.Single();
      // Group A lists its skaters in lane order.
      Assert.Equal(new[] { 101, 102, 103, 105, 106, 108 }, Numbers(a.SkaterAssignments.OrderBy(x => x.Position).Select(x => x.Skater)));
      Assert.Equal(new[] { 107, 109, 110 }, Numbers(finals.Groups.Single(x => x.Letter == 'B').Skaters).Order());
      // The DQ keeps 104 out of both groups and makes it the final's one exclusion.
      Assert.Equal(104, finals.Exclusions.Single().Skater.Number);
   }

   [Fact]
   public void SaveAndLoad_KeepsTheRaceAndTheRankings()
   {
      var competition = SampleMeet.Raced();
      // Makes a round trip through the JSON text from SerializeToJson.
      var loaded = Competition.Load(competition.SerializeToJson());

      static IEnumerable<(string, int, int?, decimal?)> Rankings(Competition c) => c.Format().Divisions.SelectMany(d =>
         d.Distances.SelectMany(x => x.Ranking.Select(r => (x.Name, r.Skater.Number!.Value, r.Rank, r.Points)))
         .Concat(d.OverallRanking.Select(r => (d.ToString(), r.Skater.Number!.Value, r.Rank, r.Points))));
      // The rankings are compared as ordered sequences, so the loaded rankings must keep their
      // order as well as their values.
      Assert.Equal(Rankings(competition), Rankings(loaded));
      // The skater disqualified in the semi-finals ranks after every finalist.
      var disqualified = loaded.Format().Races.SelectMany(x => x.Results).Single(x => x.IsPenalized);
      // Assert.Same demands the very skater object of the loaded competition, not an equal copy.
      Assert.Same(disqualified.Skater, loaded.Distance("Senior Men", 500).Ranking.Last().Skater);

      var format = Assert.IsType<ProgressionFormat>(Assert.Single(loaded.Formats));
      // The loaded format, every result and every skater point back to the loaded competition, not
      // to the one that was saved.
      Assert.Same(loaded, format.Competition);
      Assert.All(format.Races.SelectMany(x => x.Results), x => Assert.Same(loaded, x.Race.Event.Competition));
      Assert.All(loaded.Skaters, x => Assert.Same(loaded, x.Competition));
      // The sanction keeps its code through the save.
      Assert.Equal("DQ", disqualified.Sanctions.Single().Code.Abbreviation);
   }

   [Fact]
   public void Simulate_PassesOnARacedCopyAndFailsOnAnAlteredOne()
   {
      var json = SampleMeet.Raced().SerializeToJson();

      // An unchanged copy replays without throwing.
      Competition.Load(json).Format().Simulate();

      var altered = Competition.Load(json);
      var result = altered.Distance("Senior Men", 1000).Rounds[Round.Final].Results.First(x => x.FinishPlace == 1);
      // One changed finish place is enough for the replay to reject the copy.
      result.FinishPlace = 2;
      var error = Assert.ThrowsAny<Exception>(() => altered.Format().Simulate());
      Assert.Equal($"Results for Skater #{result.Skater.Number} in Race #{result.Race.Number} did not match", error.Message);
   }

   [Fact]
   public void OfficialTime_AddsTheManualOffsetOnlyToManualTimes()
   {
      var competition = SampleMeet.Import();
      competition.Format().SeedFirstRounds();
      var race = competition.Distance("Junior Women", 500).Rounds.Single().Races.Single();
      var time = TimeSpan.FromSeconds(47);

      // The camera result finds its skater by ID, here 201.
      var photo = new RaceResult(new Lynx.RaceResult { ID = 201, FinishTime = time }, race);
      var manual = new RaceResult(race.Skaters.ElementAt(1), race);
      manual.Times.Add(new TimedResult(TimingMethod.Manual, time));
      // A "dq" status from the camera turns into a DQ sanction, checked below.
      var disqualified = new RaceResult(new Lynx.RaceResult { ID = 203, FinishTime = time, Status = "dq" }, race);

      Assert.Equal(time, photo.OfficialTime);
      // Only the manual time gets the competition's manual timing offset.
      Assert.Equal(time + competition.Timing.ManualTiming.Offset, manual.OfficialTime);
      // A photo-finish time outranks a manual one on the same result.
      manual.Times.Add(new TimedResult(TimingMethod.FinishLynx, time));
      Assert.Equal(time, manual.OfficialTime);
      Assert.Equal("DQ", disqualified.Sanctions.Single().Code.Abbreviation);
   }
}
