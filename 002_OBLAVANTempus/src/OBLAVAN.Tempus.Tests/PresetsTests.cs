/*
 * Tests loading the presets in the defaults folder: point schedules, organizations, qualification
 * tables and rule sets, through both Load and LoadAsync. Tests that read defaults call Env.SetTest
 * first so that DefaultsDirectory points at the test defaults, which puts the class in the "Env"
 * collection. The rule tests cover named rules taking settings from their parents, sub-rules
 * chosen by qualification table, and Clone giving a copy that can change without touching the
 * original.
 */
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Formats.Progression.Tables;
using OBLAVAN.Tempus.IO;
using Newtonsoft.Json.Linq;
using Spin.Pillars.FileSystem.OS;

namespace OBLAVAN.Tempus.Tests;

[Collection("Env")]
public class PresetsTests
{
   [Fact]
   public async Task Load_ReadsEveryDefaultsFile()
   {
      Env.SetTest();
      var presets = Presets.Load(Env.DefaultsDirectory);
      var loaded = await Presets.LoadAsync(Env.DefaultsDirectory);

      var selection = presets.PointSchedules["OBLAVAN Selection"];
      // The indexer takes a place and a group letter: 2nd place in group A earns 15, while 2nd
      // place in group B earns 0, and that 0 must survive a serialize and parse round trip.
      Assert.Equal(15m, selection[2, 'A']);
      Assert.Equal(0m, selection[2, 'B']);
      Assert.Equal(0m, JsonDeserializer.Parse<PointSchedule>(JsonSerializer.Serialize(selection))[2, 'B']);
      // The place-only indexer gives 12th place 0 in the standard schedule and 5th place 1 in
      // Participation.
      Assert.Equal(0m, presets.PointSchedules["OBLAVAN Standard"][12]);
      Assert.Equal(1m, presets.PointSchedules["Participation"][5]);
      Assert.Equal("OBLAVAN", presets.Organizations.USSpeedskating.Name);
      Assert.False(presets.Organizations.FindOrDefault("OHS").IsActive);
      var standard = presets.QualificationTables.Single(x => x.Name == "Standard");
      // With 10 skaters the Standard table runs a semi-final and then an A final and a B final.
      Assert.Equal(new[] { Round.SemiFinal, Round.Final, Round.Final }, standard[10].Groups.Select(x => x.Type));
      Assert.Equal(new[] { 'A', 'B' }, standard[10].Groups.Skip(1).Select(x => x.Group));
      // The async load is compared only by table names and root rule names.
      Assert.Equal(presets.QualificationTables.Select(x => x.Name), loaded.QualificationTables.Select(x => x.Name));
      Assert.Equal(presets.Rules.RootRules, loaded.Rules.RootRules);
   }

   [Fact]
   public void Rules_InheritsAndQualificationTableOverride()
   {
      Env.SetTest();
      var rules = Presets.Load(Env.DefaultsDirectory).Rules;

      var selection = rules.OBLAVANSelection;
      Assert.Equal("OBLAVAN Selection", selection.PointSchedule.Name);
      Assert.Equal(SeedingStyle.Serpentine, selection.QualifyingRounds.SeedingStyle);
      Assert.Equal(4, selection.FinalsRanking.Count);
      // RootRules lists only top-level rules; "Direct Final" belongs under a rule and is left out.
      Assert.Equal(new[] { "OBLAVAN Standard Competition", "OBLAVAN Selection Competition" }, rules.RootRules);

      // The two-key indexer takes a rule and then a qualification table. An unknown table falls
      // back to the rule itself, and a single key naming only a sub-rule throws ArgumentException.
      var direct = rules["OBLAVAN Selection Competition", "Direct Final"];
      Assert.Equal("OBLAVAN Selection Competition (Direct Final)", direct.Name);
      Assert.Equal("Direct Final", direct.QualificationTable);
      Assert.Equal(new[] { 5m, 3m, 2m, 1m, 0m }, direct.PointSchedule.Points);
      Assert.Equal("OBLAVAN Standard Competition", rules["OBLAVAN Standard Competition", "Unknown"].Name);
      Assert.Throws<ArgumentException>(() => rules["Direct Final"]);
      // An entry that carries a "Qualification Table" counts as a sub-rule and stays out of
      // RootRules, even when its key differs from the table name.
      var renamed = new RuleGenerator(JObject.Parse("""{ "Standard": {}, "Direct Final Set": { "Qualification Table": "Direct Final" } }"""), new());
      Assert.Equal(new[] { "Standard" }, renamed.RootRules);

      // Each change to the clone below must leave selection untouched: its classification metric,
      // its sanctions and its first-place points.
      var clone = selection.Clone();
      clone.OverallClassification[0].Metric = Metrics.MetricType.FinishTime;
      clone.Sanctions.Clear();
      clone.PointSchedule.Points[0] = 99m;
      // Setting the clone's Points[0] to 99 leaves its 2nd-place group B value at 0.
      Assert.Equal(0m, clone.PointSchedule[2, 'B']);
      Assert.Equal(20m, selection.PointSchedule[1]);
      Assert.Equal(Metrics.MetricType.Points, selection.OverallClassification[0].Metric);
      Assert.Equal(5, selection.Sanctions.Count);
   }

   [Fact]
   public void Organizations_FoundByThreeLetterCodeAndNewOnesNumberedAfterTheLoaded()
   {
      Env.SetTest();
      var organizations = Presets.Load(Env.DefaultsDirectory).Organizations;
      // An organization added from JSON keeps its ID of 5.
      organizations.Add(Organization.Parse(JObject.Parse("""{ "ID": 5, "Name": "Riverside", "Abbreviation": "RIVSC", "Abbreviation3": "RIV", "Type": "Club" }""")));

      // FindOrCreate matches on the three-letter code and returns true for an organization that
      // already exists.
      Assert.True(organizations.FindOrCreate("RIV", out var riverside));
      Assert.Equal(5, riverside.ID);
      organizations.FindOrCreate("Eastside", out _);
      organizations.FindOrCreate("Westside", out _);
      // Names not found create new organizations, and their IDs must not clash with the loaded
      // ones or with the added ID 5.
      Assert.Equal(organizations.Count, organizations.Select(x => x.ID).Distinct().Count());
   }

   [Fact]
   public void QualificationTable_LoadsJson()
   {
      // A unique temp folder keeps runs apart; it is deleted right after loading, since the table
      // is then held in memory.
      var folder = OsDirectory.Parse(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tempus-qt-" + Guid.NewGuid()));
      folder.Create();
      var file = folder.GetFile("Tables.json");
      file.Write("""[ { "Name": "Semis", "Qualifying Skaters": 6, "Max Skaters on Line": 6, "Rounds": [ "S 2+2 9", "F 6,3", "F 5" ] } ]""");

      var table = QualificationTable.Load(file).Single();
      folder.Delete(true);

      Assert.Equal(6, table.SkatersInAFinal);
      Assert.Equal(2, table.Races.Count);
      // With 9 skaters the table gives a semi-final group and then A and B finals, while with 5
      // skaters there is a single final.
      Assert.Equal(new[] { 'A', 'A', 'B' }, table[9].Groups.Select(x => x.Group));
      Assert.Equal(new[] { 6, 9 }, table[9].Groups.Skip(1).Select(x => x.RankOffset));
      Assert.Equal(Round.Final, Assert.Single(table[5].Groups).Type);
   }
}
