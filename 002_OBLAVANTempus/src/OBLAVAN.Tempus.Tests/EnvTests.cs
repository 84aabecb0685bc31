/*
 * Checks that the static Env configuration can be set up for tests, from Blazor machine and user
 * settings, or by detecting installed settings, and that its directories and random source follow
 * each setup. The class is in the "Env" collection with the other test classes that set up Env, so
 * xUnit runs them one after another and none overwrites the shared static state while another is
 * reading it.
 */
using OBLAVAN.Tempus.Config;

namespace OBLAVAN.Tempus.Tests;

[Collection("Env")]
public class EnvTests
{
   [Fact]
   public void SetTest_FindsDefaultsAndMakesWorkingFolders()
   {
      Env.SetTest();

      Assert.True(Env.DefaultsDirectory.ContainsFile("Rules.json"));
      Assert.True(Env.ReportGenerationDirectory.Exists());
      Assert.True(Env.CompetitionsDirectory.Exists());
      Assert.Equal("Working", Env.CompetitionsDirectory.ParentDirectory.Name);
      Assert.Null(Env.InstallationDirectory);
      // The first number from Env.Random must equal the first number from a Random seeded with 12,
      // so runs after SetTest draw a repeatable sequence.
      Assert.Equal(Env.Random.Next(), new Random(12).Next());
   }

   [Fact]
   public void SetBlazor_ResolvesTempusAliasAndEnvironmentVariables()
   {
      var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tempus-env");
      Environment.SetEnvironmentVariable("TEMPUS_TEST_ROOT", root);
      var machine = MachineSettings.Create();
      // %TEMPUS_TEST_ROOT% refers to the variable set above, and the asserts expect it expanded to
      // the temp "tempus-env" folder.
      machine.InstalledVersionDirectory = @"%TEMPUS_TEST_ROOT%\Versions\1.2";
      machine.InstallationDirectory = @"%TEMPUS_TEST_ROOT%\Program";
      Env.SetBlazor(machine, new UserSettings { CompetitionsDirectory = @"%TEMPUS_TEST_ROOT%\..\Competitions" });

      Assert.Equal(System.IO.Path.Combine(root, "Versions", "1.2", "Defaults"), Env.DefaultsDirectory.PathedName);
      Assert.Equal(System.IO.Path.Combine(root, "Versions", "1.2", "Reports"), Env.ReportGenerationDirectory.PathedName);
      Assert.Equal(System.IO.Path.Combine(root, "Program"), Env.InstallationDirectory.PathedName);
      // The ".." in the user setting climbs out of tempus-env, so Competitions lands directly in
      // the temp path.
      Assert.Equal(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Competitions"), Env.CompetitionsDirectory.PathedName);
      Assert.Throws<NotImplementedException>(() => Env.SaveMachineSettings());
   }

   [Fact]
   public void Detect_OutsideDevelopmentLoadsInstalledSettings()
   {
      // The machine running this test needs installed settings files, because Detect must read the
      // same defaults that are loaded again below.
      Env.Detect();

      Assert.False(Env.IsDevelopmentEnvironment);
      Assert.True(MachineSettings.DefaultFile.Exists());
      Assert.Equal(MachineSettings.Load(MachineSettings.DefaultFile).DownloadDirectory, Env.MachineSettings.DownloadDirectory);
      Assert.Equal(UserSettings.Load(UserSettings.DefaultFile).CompetitionsDirectory, Env.UserSettings.CompetitionsDirectory);
   }
}
