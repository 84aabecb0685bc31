/*
 * Tests how TempusVersion detects, downloads, installs, uninstalls, deletes and launches releases
 * served over HTTP on the loopback address. ReleaseServerFixture builds two zipped releases in a
 * temp folder, starts the release server on a background thread at a free port and waits until it
 * answers; xUnit shares one fixture across the test class. Each TempusVersionTests instance first
 * keeps the text of the default machine and user settings files. It then saves settings pointing
 * at its own download folder and the server, switches to the installed environment and runs
 * Detect. Dispose restores the settings text and deletes the download folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OBLAVAN.Tempus.Config;
using Spin.Pillars.FileSystem;
using SysIO = System.IO;

namespace OBLAVAN.Tempus.Tests;

/// <summary>
/// The release server stand-in (stubs/ReleaseServer) on a free 127.0.0.1 port, serving v1.0 and
/// v1.1 archives whose app/electron.exe is a shell script this machine can start.
/// </summary>
public sealed class ReleaseServerFixture : IDisposable
{
   /// <summary>
   /// A fresh temp subfolder holding the archives and latestversion.txt; Dispose deletes it with
   /// everything inside.
   /// </summary>
   public string Folder { get; } = SysIO.Directory.CreateTempSubdirectory("tempus-releases").FullName;
   public string Address { get; }

   public ReleaseServerFixture()
   {
      foreach (var version in new[] { "1.0", "1.1" })
      {
         // Each archive, Tempus-v1.0.zip or Tempus-v1.1.zip, holds app/electron.exe, a script that
         // writes launched.txt in its working directory so a launch can be seen from the test.
         using var zip = ZipFile.Open(SysIO.Path.Combine(Folder, $"Tempus-v{version}.zip"), ZipArchiveMode.Create);
         var exe = zip.CreateEntry("app/electron.exe");
         // rwxr-xr-x regular file, so the extracted script can be started.
         exe.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
         using (var writer = new SysIO.StreamWriter(exe.Open()))
            writer.Write($"#!/bin/sh\necho \"Tempus v{version} started from $(pwd)\" > launched.txt\n");
      }
      // Names 1.1 as the latest release; Answers also checks for this text to know the server is
      // up.
      SysIO.File.WriteAllText(SysIO.Path.Combine(Folder, "latestversion.txt"), "1.1");

      var port = FreePort();
      Address = $"http://127.0.0.1:{port}/";
      // A background thread, so a server loop that never returns does not keep the test process
      // alive.
      new Thread(() => ReleaseServer.Program.Main(new[] { Folder, port.ToString() })) { IsBackground = true }.Start();
      using var client = new System.Net.Http.HttpClient();
      // Polls up to 50 times, 100 ms apart, so about five seconds at most; if the server never
      // answers, the constructor still returns and the tests fail on their own.
      for (int i = 0; i < 50 && !Answers(client); i++)
         Thread.Sleep(100);
   }

   private bool Answers(System.Net.Http.HttpClient client)
   {
      // Any exception, such as a refused connection while the server starts, counts as not
      // answering; Result blocks because the constructor is synchronous.
      try { return client.GetStringAsync(Address + "latestversion.txt").Result == "1.1"; }
      catch { return false; }
   }

   public static int FreePort()
   {
      // Port 0 lets the OS pick a free port; once the listener stops, nothing listens there, which
      // tests also use as a server that is down.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
   }

   public void Dispose() => SysIO.Directory.Delete(Folder, true);
}

/// <summary>
/// TempusVersion as Splash and Config call it, in the installed environment: the settings files
/// stay where the code puts them (kept and put back around each test); only the download folder
/// is temporary. The Blazor environment cannot be used, since Install and Uninstall save the
/// machine settings and it throws on save.
/// </summary>
[Collection("Env")]
public class TempusVersionTests : IClassFixture<ReleaseServerFixture>, IDisposable
{
   private readonly ReleaseServerFixture _server;
   /// <summary>
   /// Unique per test instance, so downloads from one test never appear as installed versions in
   /// another.
   /// </summary>
   private readonly string _downloads = SysIO.Path.Combine(SysIO.Path.GetTempPath(), "tempus-versions-" + Guid.NewGuid().ToString("N"));
   /// <summary>
   /// Read at construction, before UseSettings overwrites the files, so Dispose can restore the
   /// exact text or delete a file that did not exist.
   /// </summary>
   private readonly string? _machineBefore = Read(MachineSettings.DefaultFile);
   private readonly string? _userBefore = Read(UserSettings.DefaultFile);

   public TempusVersionTests(ReleaseServerFixture server)
   {
      _server = server;
      UseSettings(server.Address);
   }

   private void UseSettings(string webDeployAddress, string? installedVersion = null, bool autoUpdates = true)
   {
      // The download folder exists once Splash has run.
      SysIO.Directory.CreateDirectory(_downloads);
      // Save with no argument writes the default files, the same ones Dispose restores; both are
      // saved before SetInstalled and Detect so these values are read.
      new MachineSettings { DownloadDirectory = _downloads, WebDeployAddress = webDeployAddress, InstalledVersion = installedVersion }.Save();
      new UserSettings { AutoDownloadUpdates = autoUpdates, AutoInstallUpdates = autoUpdates }.Save();
      Env.SetInstalled();
      // Installed is static and only set when the settings name a version: clear what an
      // earlier test left.
      if (installedVersion == null)
         TempusVersion.Installed?.Uninstall();
      // Runs last, once environment and settings are in place; the tests read Installed, Latest
      // and Desired from it.
      TempusVersion.Detect();
   }

   /// <summary>
   /// For example V("v1.0") parses "Tempus-v1.0", the archive name without its extension.
   /// </summary>
   private static TempusVersion V(string name) => TempusVersion.Parse("Tempus-" + name);

   [Fact]
   public void Detect_TakesTheLatestVersionFromTheServer()
   {
      // Detects again with 1.0 named as installed; the constructor's call had no installed
      // version.
      UseSettings(_server.Address, "1.0");

      Assert.Equal(V("v1.0"), TempusVersion.Installed);
      Assert.Equal(V("v1.1"), TempusVersion.Latest);
      Assert.Equal(V("v1.1"), TempusVersion.Desired);
   }

   [Fact]
   public void Detect_WithTheServerDownWantsTheInstalledVersion()
   {
      // A freed port with no listener, so the server is unreachable and Latest falls back to the
      // installed 1.0.
      UseSettings($"http://127.0.0.1:{ReleaseServerFixture.FreePort()}/", "1.0");

      Assert.Equal(V("v1.0"), TempusVersion.Latest);
      Assert.Equal(V("v1.0"), TempusVersion.Desired);
   }

   [Fact]
   public void Detect_GivesUpOnAnUnansweringServerWithinTheTimeout()
   {
      // Connections are taken by the listener's backlog but never answered.
      var silent = new TcpListener(IPAddress.Loopback, 0);
      silent.Start();
      try
      {
         var watch = System.Diagnostics.Stopwatch.StartNew();
         // Detect must return within 30 seconds although the connection is accepted and never
         // answered; only a hang or a very long timeout fails this loose bound.
         UseSettings($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
         Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), watch.Elapsed.ToString());
      }
      finally { silent.Stop(); }
   }

   [Fact]
   public void Update_WithNothingInstalledAndNothingToGet_LaunchesNothing()
   {
      // First with the server unreachable and nothing installed, then with the server up but
      // automatic updates off: Update returns true both times and nothing gets installed.
      UseSettings($"http://127.0.0.1:{ReleaseServerFixture.FreePort()}/");
      Assert.True(TempusVersion.Update());

      UseSettings(_server.Address, autoUpdates: false);
      Assert.True(TempusVersion.Update());
      Assert.Empty(TempusVersion.EnumerateInstalled());
   }

   [Fact]
   public void EnumerateAvailable_ListsTheServersArchives()
   {
      // Sorted as strings before comparing, so the order in which the server lists its archives
      // does not matter.
      Assert.Equal(new[] { "v1.0", "v1.1" }, TempusVersion.EnumerateAvailable().Select(x => x.ToString()).OrderBy(x => x));
   }

   [Fact]
   public void Download_ThenInstall_SavesTheInstalledVersion()
   {
      var version = V("v1.0");
      // Download alone already lists the version in EnumerateInstalled; Install then records it in
      // the machine settings, read back here through Load.
      version.Download();
      Assert.Contains(version, TempusVersion.EnumerateInstalled());

      version.Install();

      var saved = MachineSettings.Load();
      Assert.Equal(version, TempusVersion.Installed);
      Assert.True(version.Executable.Exists());
      Assert.Equal("1.0", saved.InstalledVersion);
      Assert.Equal(version.InstallationDirectory.PathedName, saved.InstalledVersionDirectory);
   }

   [Fact]
   public void Uninstall_RemovesTheInstalledFolder()
   {
      var version = V("v1.1");
      version.Download();
      version.Install();

      // Removes the installed folder and clears Installed and the saved InstalledVersion, but
      // leaves the download in place.
      version.Uninstall();

      Assert.Null(TempusVersion.Installed);
      Assert.False(version.InstallationDirectory.Exists());
      Assert.True(version.IsDownloaded);
      Assert.Null(MachineSettings.Load().InstalledVersion);
   }

   [Fact]
   public void Delete_OfAnotherVersionLeavesTheInstalledOne()
   {
      var other = V("v1.0");
      var installed = V("v1.1");
      other.Download();
      installed.Download();
      installed.Install();

      // Deleting 1.0 must leave 1.1's files, its listing and the Installed version untouched.
      other.Delete();

      Assert.Equal(new[] { "v1.1" }, TempusVersion.EnumerateInstalled().Select(x => x.ToString()));
      Assert.True(installed.Executable.Exists());
      Assert.Equal(installed, TempusVersion.Installed);
   }

   [Fact]
   public void Update_DownloadsInstallsAndLaunchesTheLatestVersion()
   {
      // Update starts an asynchronous download through the static WebClient; this event lets the
      // test wait until it completes.
      using var downloaded = new ManualResetEventSlim();
      System.ComponentModel.AsyncCompletedEventHandler completed = (s, e) => downloaded.Set();
      TempusVersion.WebClient.DownloadFileCompleted += completed;
      try
      {
         // False while the download runs; the handler is removed in finally so later tests using
         // the static WebClient are not signalled.
         Assert.False(TempusVersion.Update());
         Assert.True(downloaded.Wait(TimeSpan.FromSeconds(20)));
      }
      finally
      {
         TempusVersion.WebClient.DownloadFileCompleted -= completed;
      }

      // What Splash does when the download completes.
      TempusVersion.Desired.FinishDownloadAsync();
      // With the download finished, Update installs 1.1, launches its executable and now returns
      // true.
      Assert.True(TempusVersion.Update());

      Assert.Equal(V("v1.1"), TempusVersion.Installed);
      var launched = TempusVersion.Installed.Executable.ParentDirectory.GetFile("launched.txt");
      // The script runs as a separate process, so launched.txt is polled up to 100 times, 100 ms
      // apart, until it has content.
      for (int i = 0; i < 100 && !(launched.Exists() && launched.ReadAllText().Length > 0); i++)
         Thread.Sleep(100);
      Assert.StartsWith("Tempus v1.1 started from", launched.ReadAllText());
   }

   private static string? Read(File file) => file.Exists() ? file.ReadAllText() : null;

   /// <summary>
   /// Puts back the earlier text, or deletes the file when none existed before, so settings a test
   /// created do not persist.
   /// </summary>
   private static void Restore(File file, string? content)
   {
      if (content != null)
         file.Write(content);
      else if (file.Exists())
         file.Delete();
   }

   public void Dispose()
   {
      Restore(MachineSettings.DefaultFile, _machineBefore);
      Restore(UserSettings.DefaultFile, _userBefore);
      if (SysIO.Directory.Exists(_downloads))
         SysIO.Directory.Delete(_downloads, true);
   }
}
