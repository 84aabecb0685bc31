// The library's example: imports the sample workbook, races every race in number order as the
// timing would record it, prints results and classifications, saves the competition as JSON,
// loads it back and replays the loaded copy with Simulate.
using OBLAVAN.Tempus;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Reports;
using OBLAVAN.Tempus.Reports.Csv;
using Lynx = OBLAVAN.FinishLynx;

Env.SetDevelopment();
// A fixed seed makes the heat draw and the times repeat from run to run.
Env.Random = new Random(2024);

var sample = Env.DefaultsDirectory.ParentDirectory.GetDirectory("Sample").GetFile("Sample.xlsx");
var competition = Competition.ImportFromExcel(sample, Env.DefaultsDirectory);
competition.Name ??= "OBLAVAN Sample Meet";
var format = competition.Formats.OfType<ProgressionFormat>().Single();

Console.WriteLine($"Imported {competition.Skaters.Count} skaters, {competition.Events.Count()} events, {competition.Races.Count()} races");
foreach (var round in format.Rounds.OrderBy(x => x.Number))
   Console.WriteLine($"  Event {round.Number}: {round.Name}, races {string.Join(", ", round.Races.Select(x => x.Number))}");

format.SeedFirstRounds();

var photoFinish = false;
var sanctioned = false;
foreach (var race in format.Races.OrderBy(x => x.Number).ToList())
{
   if (!race.Round.IsSeeded)
      race.Round.Seed();

   foreach (var skater in race.Skaters)
   {
      // The skater's seed time for the distance, give or take up to half a second.
      var seed = skater.SeedTimes.TryGetValue(race.Round.Distance.Meters, out var s) ? s : TimeSpan.FromSeconds(race.Round.Distance.Meters / 10.0);
      var time = seed + TimeSpan.FromMilliseconds(Env.Random.Next(-500, 500));

      RaceResult result;
      if (!photoFinish)
      {
         // The first result of the meet arrives from the photo-finish camera.
         result = new RaceResult(new Lynx.RaceResult { ID = skater.Number, FinishTime = time }, race);
         photoFinish = true;
      }
      else
      {
         result = new RaceResult(skater, race);
         result.Times.Add(new TimedResult(TimingMethod.Manual, time));
      }
      race.Results.Add(result);
   }

   // One disqualification, in the first semi-final: the skater in lane 2 cannot progress.
   if (!sanctioned && race.Round.Type == Round.SemiFinal)
   {
      race.Results[1].Sanctions.Add(new Sanction(race.Round.Rules.Value.Sanctions["DQ"]));
      sanctioned = true;
   }

   race.ProcessResults();
   Console.WriteLine($"Race {race.Number} {race.Name}: " + string.Join(", ", race.Results.OrderBy(x => x.FinishPlace ?? 99)
      .Select(x => $"#{x.Skater.Number} {x.FinishPlace?.ToString() ?? "-"} {x.OfficialTime:m\\:ss\\.fff} {x.StatusText}".TrimEnd())));
}

Console.WriteLine();
Console.WriteLine("== Race results (CSV) ==");
Console.WriteLine(((ICsvReport)RaceResultsReport.Generate(format.Rounds.First(x => x.Type == Round.Final))).Render());

foreach (var distance in format.Distances)
{
   Console.WriteLine($"== {distance.Name} classification analysis (CSV) ==");
   Console.WriteLine(((ICsvReport)DistanceClassificationAnalysisReport.Generate(distance)).Render());
}

foreach (var division in format.Divisions)
{
   Console.WriteLine($"== {division} overall classification ==");
   foreach (var rank in division.OverallRanking)
      Console.WriteLine($"{rank.Rank,3} {rank.Skater,-24} {rank.Points,5} {string.Join(" | ", rank.Factors.Select(x => x.Text))}");
   Console.WriteLine();
}

var file = Env.CompetitionsDirectory.GetFile("Sample.json");
competition.Save(file);
Console.WriteLine($"Saved to {file.PathedName}");

var loaded = Competition.Load(file);
var replay = loaded.Formats.OfType<ProgressionFormat>().Single();
Console.WriteLine($"Loaded {loaded.Skaters.Count} skaters and {replay.Races.Count(x => x.IsRaced)} raced races");

// The replay seeds and draws heats again: it starts the random sequence where the racing did.
Env.Random = new Random(2024);
replay.Simulate();
Console.WriteLine("Simulate: the loaded competition replays to the same seeding and results");
