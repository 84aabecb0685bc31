/*
 * Tests that the settings classes create, save, load and default their JSON files, and that the
 * project's JsonSerializer round-trips lists, dictionaries and shared references. SettingsTests
 * works in a GUID-named temp folder per test instance, which Dispose removes, so tests never share
 * files. SettingsResetTests instead works on the real default machine-settings file. It is in the
 * Env collection, so it does not overlap other tests of that collection, and it puts back any
 * earlier text afterwards.
 */
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.IO;
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;

namespace OBLAVAN.Tempus.Tests;

public class SettingsTests : IDisposable
{
   /// <summary>
   /// xUnit builds a new instance for each test, so every test gets its own folder; Dispose deletes
   /// it only if a test actually created it.
   /// </summary>
   private readonly OsDirectory _folder = OsDirectory.Parse(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tempus-settings-" + Guid.NewGuid()));

   public void Dispose()
   {
      if (_folder.Exists())
         _folder.Delete(true);
   }

   [Fact]
   public void MachineSettings_CreateWritesDefaultsAndSaveThenLoadKeepsChanges()
   {
      var file = _folder.GetDirectory("Config").GetFile("MachineSettings.json");
      var settings = MachineSettings.Create(file);
      Assert.True(file.Exists());

      // Changed after Create, so the Load below proves that Save wrote these values over the
      // defaults.
      settings.WebDeployAddress = "http://127.0.0.1:1/";
      settings.InstalledVersion = "1.1";
      settings.Save(file);
      var loaded = MachineSettings.Load(file);

      // These two come from the defaults Create wrote and survive the save; DesiredVersion was
      // never set and stays null.
      Assert.Equal(@"%Tempus%\Defaults", loaded.DefaultsDirectory);
      Assert.Equal(@"%ProgramData%\Tempus\Versions", loaded.DownloadDirectory);
      Assert.Equal("http://127.0.0.1:1/", loaded.WebDeployAddress);
      Assert.Equal("1.1", loaded.InstalledVersion);
      Assert.Null(loaded.DesiredVersion);
   }

   [Fact]
   public void UserSettings_CreateThenLoad()
   {
      var file = _folder.GetFile("UserSettings.json");
      UserSettings.Create(file);
      var loaded = UserSettings.Load(file);

      Assert.True(loaded.AutoDownloadUpdates);
      Assert.True(loaded.AutoInstallUpdates);
      Assert.Equal(@"%UserProfile%\Documents\Tempus\Competitions", loaded.CompetitionsDirectory);
   }

   [Fact]
   public void AutomationPreferences_SavedThenLoaded()
   {
      var file = _folder.GetFile("Automation.json");
      _folder.Create();
      // Starts from Full: AutoSeedRounds and AutoSeedDistances stay true from it, and
      // AutoPrintStartLists stays null, as the asserts below check.
      var preferences = AutomationPreferences.Full.Clone;
      preferences.AutoPrintResults = 2;
      preferences.AutoSaveReportDirectory = "Reports";
      // Written with the project's serializer rather than a Save method, so the folder is created
      // first above.
      JsonSerializer.Serialize(preferences, file);

      var loaded = AutomationPreferences.Load(file);

      Assert.True(loaded.AutoSeedRounds);
      Assert.True(loaded.AutoSeedDistances);
      Assert.Equal(2, loaded.AutoPrintResults);
      Assert.Null(loaded.AutoPrintStartLists);
      Assert.Equal("Reports", loaded.AutoSaveReportDirectory);
   }

   [Fact]
   public void MissingFiles_GiveEmptySettingsAndTheDefaultPreferences()
   {
      var missing = _folder.GetFile("missing.json");

      // Loading a missing file gives objects with null strings and false flags, and, as the last
      // assert shows, does not create the file.
      var machine = MachineSettings.Load(missing);
      var user = UserSettings.Load(missing);

      Assert.Null(machine.DefaultsDirectory);
      Assert.Null(machine.WebDeployAddress);
      Assert.False(user.AutoInstallUpdates);
      // For automation preferences a missing file yields the very same Default instance, checked
      // with Same rather than Equal.
      Assert.Same(AutomationPreferences.Default, AutomationPreferences.Load(missing));
      Assert.False(missing.Exists());
   }

   /// <summary>
   /// A small ISerializable type with a value list, a string-keyed dictionary and a self-typed
   /// reference that can point to an earlier object or to itself.
   /// </summary>
   private class Numbers : ISerializable
   {
      public List<int> Values = new();
      public Dictionary<string, int> Lanes = new();
      public Numbers? Next;

      void ISerializable.SerializeTo(JsonSerializer json)
      {
         json.Write("Values", Values);
         json.Write("Lanes", Lanes);
         json.Write("Next", Next);
      }

      void ISerializable.Deserialize(JsonDeserializer json)
      {
         // The dictionary is read with the two-type-argument overload; Next is left nullable since
         // it may be absent.
         Values = json.Read<List<int>>("Values")!;
         Lanes = json.Read<string, int>("Lanes")!;
         Next = json.Read<Numbers>("Next");
      }
   }

   [Fact]
   public void Json_ReadsValueListsAndDictionaries()
   {
      var numbers = new Numbers { Values = { 3, 1 }, Lanes = { ["A"] = 2, ["B"] = 5 } };

      var loaded = JsonDeserializer.Parse<Numbers>(JsonSerializer.Serialize(numbers));

      Assert.Equal(new[] { 3, 1 }, loaded.Values);
      Assert.Equal(numbers.Lanes, loaded.Lanes);
   }

   [Fact]
   public void Json_ArrayItemsWrittenEarlierStayBackReferences()
   {
      // a points to b, and c points to itself, so both a reference to another array item and a
      // cycle must load as the same objects.
      var b = new Numbers();
      var a = new Numbers { Next = b };
      var c = new Numbers();
      c.Next = c;

      var loaded = JsonDeserializer.ParseArray<Numbers>(JsonSerializer.ToString(new[] { a, b, c })).ToList();

      // Same, not Equal: a's Next must be the very object loaded as the second array item.
      Assert.Same(loaded[0].Next, loaded[1]);
      Assert.Same(loaded[2], loaded[2].Next);
   }
}

[Collection("Env")]
public class SettingsResetTests
{
   [Fact]
   public void MachineSettings_ResetRemovesTheFileAndLoadRecreatesDefaults()
   {
      var file = MachineSettings.DefaultFile;
      // Kept as text so the finally block can put back a file that existed before; if there was
      // none, nothing is restored.
      var before = file.Exists() ? file.ReadAllText() : null;
      try
      {
         // Create then Save makes sure the file exists, so the next assert shows that Reset is
         // what removed it.
         MachineSettings.Create(file).Save();
         MachineSettings.Reset();
         Assert.False(file.Exists());

         // Load without a file recreates the missing default file, filled with the default web
         // deploy address checked below.
         var loaded = MachineSettings.Load();

         Assert.True(file.Exists());
         Assert.Equal("https://releases.example", loaded.WebDeployAddress);
      }
      finally
      {
         if (before != null)
            file.Write(before);
      }
   }
}
