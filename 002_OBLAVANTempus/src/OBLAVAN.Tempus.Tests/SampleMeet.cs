using OBLAVAN.Tempus.Formats.Progression;

namespace OBLAVAN.Tempus.Tests;

/// <summary>
/// The sample workbook under the test environment, and its races recorded much as the example does:
/// each skater finishes in their seed time for the distance, and skater 104 is disqualified in the
/// first race he skates of the given round (a semi-final unless told otherwise).
/// </summary>
public static class SampleMeet
{
   /// <summary>The sample workbook; sets the test environment first.</summary>
   public static Spin.Pillars.FileSystem.File Workbook
   {
      get
      {
         Env.SetTest();
         return Env.DefaultsDirectory.ParentDirectory.GetDirectory("Sample").GetFile("Sample.xlsx");
      }
   }

   public static Competition Import()
   {
      var workbook = Workbook;
      Spin.FlexTest.Tests.IsRunning = true;
      return Competition.ImportFromExcel(workbook, Env.DefaultsDirectory);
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

   public static Competition Raced(Round disqualifiedIn = Round.SemiFinal)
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
         if (!sanctioned && race.Round.Type == disqualifiedIn && race.Results.FirstOrDefault(x => x.Skater.Number == 104) is { } result)
         {
            result.Sanctions.Add(new Sanction(race.Round.Rules.Value.Sanctions["DQ"]));
            sanctioned = true;
         }
         race.ProcessResults();
      }
      return competition;
   }
}
