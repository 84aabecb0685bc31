using OBLAVAN.Tempus.Formats.Progression;

namespace OBLAVAN.Tempus.Tests;

/// <summary>
/// The sample workbook under the test environment, and its races recorded as the example does:
/// each skater finishes in their seed time for the distance, and the skater in lane 2 of the first
/// semi-final raced is disqualified.
/// </summary>
public static class SampleMeet
{
   public static Competition Import()
   {
      Env.SetTest();
      Spin.FlexTest.Tests.IsRunning = true;
      return Competition.ImportFromExcel(Env.DefaultsDirectory.ParentDirectory.GetDirectory("Sample").GetFile("Sample.xlsx"), Env.DefaultsDirectory);
   }

   public static ProgressionFormat Format(this Competition competition) => competition.Formats.OfType<ProgressionFormat>().Single();

   public static ProgressionDistance Distance(this Competition competition, string division, int meters)
      => competition.Format().Distances.Single(x => x.Division.Division.Name == division && x.Meters == meters);

   /// <summary>Records a manual time for every skater of the race, without processing it.</summary>
   public static void Record(ProgressionRace race, Func<Skater, TimeSpan>? time = null)
   {
      foreach (var skater in race.Skaters)
      {
         var result = new RaceResult(skater, race);
         result.Times.Add(new TimedResult(TimingMethod.Manual, time?.Invoke(skater) ?? skater.SeedTimes[race.Round.Distance.Meters]));
         race.Results.Add(result);
      }
   }

   public static Competition Raced()
   {
      var competition = Import();
      var format = competition.Format();
      format.SeedFirstRounds();
      var sanctioned = false;
      foreach (var race in format.Races.OrderBy(x => x.Number).ToList())
      {
         if (!race.Round.IsSeeded)
            race.Round.Seed();
         Record(race);
         if (!sanctioned && race.Round.Type == Round.SemiFinal)
         {
            race.Results[1].Sanctions.Add(new Sanction(race.Round.Rules.Value.Sanctions["DQ"]));
            sanctioned = true;
         }
         race.ProcessResults();
      }
      return competition;
   }
}
