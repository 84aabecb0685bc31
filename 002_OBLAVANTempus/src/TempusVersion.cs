/*
 * Identifies application releases by major and minor number and manages their packages on disk.
 * The static constructor sets a four-second HTTP timeout and runs Detect, which sets Installed
 * from settings, Latest from a remote latestversion.txt and Desired from settings or those two.
 * Update uses these to launch, install or start downloading a release. Each instance maps its
 * version to an archive, a temporary download file and an installation folder under
 * Env.PackageDirectory, named from ToString. An asynchronous download must be finished with
 * FinishDownloadAsync before Install can see the archive.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;
using System.IO.Compression;
using System.Net.Http;

namespace OBLAVAN.Tempus
{
    public class TempusVersion : IComparable<TempusVersion>, IEquatable<TempusVersion>
    {
        /// <summary>
        /// Finds names such as Tempus-v1.4 anywhere in a string and captures only major and minor,
        /// so names with further version parts match on their first two.
        /// </summary>
        private static Regex _nameParser { get; } = new Regex(@"Tempus-v(?<major>\d+)\.(?<minor>\d+)", RegexOptions.Compiled);

        public static WebClient WebClient { get; } = new WebClient();
        public static HttpClient HttpClient { get; } = new HttpClient();

        public static TempusVersion Desired { get; private set; }

        public static TempusVersion Installed { get; private set; }

        public static TempusVersion Latest { get; private set; }

        public static bool IsTempus(Directory directory) => _nameParser.IsMatch(directory.Name);

        public static bool IsTempus(File file) => _nameParser.IsMatch(file.NameLessExtension);

        /// <summary>
        /// A trailing .zip is cut first, so an archive and its folder test alike.
        /// </summary>
        public static bool IsTempus(string name)
        {
            if (name.EndsWith(".zip"))
                name = name.Substring(0, name.Length - 4);

            return _nameParser.IsMatch(name);
        }


        static TempusVersion()
        {
            HttpClient.Timeout = TimeSpan.FromSeconds(4);
            Detect();
        }


        /// <summary>
        /// Determines the installed, latest and desired
        /// versions of tempus.
        /// </summary>
        public static void Detect()
        {
            if (Env.InstalledVersion != null)
            {
                Installed = new TempusVersion(new System.Version(Env.InstalledVersion));
            }


            Thread.Sleep(100);

            // Latest comes from latestversion.txt appended to the deploy address, with up to three
            // tries; on failure it falls back to Installed, which may itself be null.
            var addressUri = new Uri((Env.WebDeployAddress?.ToString() ?? "")+"latestversion.txt");

            var response = TryFetchString(addressUri, 3);

            if (response.Success)
            {
                Latest = new TempusVersion(new System.Version(response.Result));
            }
            else
            {
                Latest = Installed;
            }

            // Precedence: an explicit desired version from settings, else Latest when auto-install
            // is on, else Installed.
            Desired = Env.DesiredVersion != null ?
                new TempusVersion(new System.Version(Env.DesiredVersion)):
                Env.AutoInstallUpdates == true ? Latest :
                Installed;

        }

        private static void Retry(Action action, int times = 3)
        {
            // Runs times-1 guarded attempts, then one last unguarded call, so only the final
            // failure's exception reaches the caller; with times 3, two failures are swallowed and
            // the third call may throw.
            for (int i = 0; i < times-1; i++)
            {
                var t = FluentTry.Try(action);

                if (t.Succeeded)
                    return;

            }

            action();

        }

        private static Attempt<T> Retry<T>(Func<T> func, int times = 3)
        {
            Exception exception = null;

            // Each failure is remembered and the loop moves on, and the first success returns at
            // once. After every try fails, the Attempt carries only the last exception's message;
            // with times of zero that message is null.
            for (int i = 0; i < times; i++)
            {
                Attempt<T> rv;
                try
                {
                    rv = func();
                }
                catch (Exception ex)
                {
                    exception= ex;
                    continue;
                }
               
                return rv;
            }

            return new Attempt<T>(exception?.Message);
        }

        private static Attempt<string> TryFetchString(string uri)
        {
            return Retry(() => HttpClient.GetStringAsync(uri).GetAwaiter().GetResult(), 3);
        }


        private static Attempt<string> TryFetchString(Uri uri, int attempts = 4)
        {
            return Retry(() => HttpClient.GetStringAsync(uri).GetAwaiter().GetResult(), attempts);
        }

        public static IEnumerable<TempusVersion> EnumerateInstalled()
        {
            var results = new List<string>();

            // Scans the settings' download directory, after expanding environment variables, for
            // extracted folders and archive files; Distinct on names means a folder and its zip
            // count once.
            OsDirectory path = OsDirectory.Parse(Environment.ExpandEnvironmentVariables(Env.MachineSettings.DownloadDirectory));
            results.AddRange(path.GetDirectories().Where(IsTempus).Select(x => x.Name));
            results.AddRange(path.GetFiles().Where(IsTempus).Select(x=>x.NameLessExtension));
            return results.Distinct().Select(Parse);
        }

        public static IEnumerable<TempusVersion> EnumerateAvailable()
        {
            // An unreachable listing yields an empty sequence instead of an error.
            var result = TryFetchString(Env.MachineSettings.WebDeployAddress+"?list-type=2");

            if (!result.Success) return Enumerable.Empty<TempusVersion>();

            // A null XmlResolver stops external resources from being resolved while loading; each
            // root child named Contents supplies a Key, and keys matching the package pattern are
            // parsed lazily when the result is enumerated.
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.LoadXml(result.Result);

            return xdoc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(x => x.Name == "Contents")
                .Select(x => x["Key"].InnerText)
                .Where(IsTempus)
                .Select(Parse);
        }

        /// <summary>
        /// Throws FormatException when no package name is found; otherwise builds a two-part
        /// version from the captured numbers.
        /// </summary>
        public static TempusVersion Parse(string version)
        {
            var match = _nameParser.Match(version);

            if (!match.Success)
                throw new FormatException();

            var ver = new Version(
                int.Parse(match.Groups["major"].Value),
                int.Parse(match.Groups["minor"].Value)                
                );

            return new TempusVersion(ver);

        }

        public Version Version { get; }

        public TempusVersion(Version version)
        {
            Version = new Version(version.Major, version.Minor);
        }

        /// <summary>
        /// ToString yields v1.4, so these names read Tempus-v1.4.tmp, Tempus-v1.4.zip and the
        /// folder Tempus-v1.4, all recognized by IsTempus.
        /// </summary>
        private string DownloadFileName => $"Tempus-{this}.tmp";

        private string ArchiveFileName => $"Tempus-{this}.zip";

        private string InstallationDirectoryName => $"Tempus-{this}";

        public File ArchiveFile => Env.PackageDirectory.GetFile(ArchiveFileName);

        public File DownloadFile => Env.PackageDirectory.GetFile(DownloadFileName);

        public Directory InstallationDirectory => Env.PackageDirectory.GetDirectory(InstallationDirectoryName);

        public File Executable => InstallationDirectory.GetDirectory("app").GetFile("electron.exe");

        /// <summary>
        /// Deletes any leftover temporary file, then downloads synchronously straight to the
        /// archive path.
        /// </summary>
        public void Download()
        {
            var tempfile = DownloadFile;

            if (tempfile.Exists())
                tempfile.Delete();

            WebClient.DownloadFile(new Uri(Env.WebDeployAddress, ArchiveFileName), ArchiveFile.PathedName);
        }

        /// <summary>
        /// Starts a background download into the temporary file; FinishDownloadAsync must run after
        /// it completes to move it to the archive name that IsDownloaded and Install check.
        /// </summary>
        public void DownloadAsync()
        {
            var tempfile = DownloadFile;

            if (tempfile.Exists())
                tempfile.Delete();

            WebClient.DownloadFileAsync(new Uri(Env.WebDeployAddress, ArchiveFileName), DownloadFile.PathedName);


        }

        /// <summary>
        /// Move the file only if it was async downloaded.
        /// </summary>
        public void FinishDownloadAsync()
        {
            DownloadFile.MoveTo(ArchiveFile, false);
        }



        public void Launch()
        {
            Process.Start(new ProcessStartInfo(Executable.PathedName) { WorkingDirectory = Executable.ParentDirectory.PathedName });
        }

        /// <summary>
        /// Replaces the active installed version with what
        /// is in package.
        /// </summary>
        public void Install()
        {
            // Requires the archive and rejects a version equal to Installed. The target folder is
            // recorded in settings before extraction, which overwrites existing files; the version
            // string is saved and Installed is set only after extraction returns.
            if (!ArchiveFile.Exists())
                throw new Exception("Archive does not exist");

            if (Installed?.Version == Version)
                throw new Exception("Already installed");

            using (var stream = ArchiveFile.OpenRead())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                Env.MachineSettings.InstalledVersionDirectory = Env.PackageDirectory.GetDirectory($"Tempus-{this}").PathedName;
                zip.ExtractToDirectory(Env.MachineSettings.InstalledVersionDirectory, true);
                Env.MachineSettings.InstalledVersion = this.Version.ToString();
                Env.SaveMachineSettings();
                Installed = this;
            }




        }

        /// <summary>
        /// This is the main function of TempusVersion.
        /// </summary>
        /// <returns>If the update is running in the background or not</returns>
        public static bool Update()
        {
            // The package directory is created first so the archive and folder checks below have a
            // place to look.
            if (!Env.PackageDirectory.Exists()) Env.PackageDirectory.Create();

            //Already got what we want.
            if (Installed != null && Desired.Equals(Installed))
            {
                Installed.Launch();
                return(true);
            }


            // Returns true after a launch, and false only when a background download was started,
            // in which case nothing is launched.
            if (Env.AutoInstallUpdates && Desired?.IsDownloaded == true)
            {
                Desired.Install();
                Desired.Launch();
                return(true);
            }

            if (Env.AutoDownloadUpdates && Desired?.IsDownloaded == false)
            {
                Desired.DownloadAsync();
                return(false);
            }



            // Falls back to the current installation when the desired version can't be reached
            // here; with nothing installed no process starts, yet true is still returned.
            Installed?.Launch();

            return(true);
        }



        public bool IsDownloaded => ArchiveFile.Exists();

        public override string ToString()
        {
            return $"v{ Version.Major}.{Version.Minor}";
        }

        /// <summary>
        /// Removes both the archive and the extracted folder but leaves settings and Installed
        /// untouched, unlike Uninstall.
        /// </summary>
        public void Delete()
        {
            if (ArchiveFile.Exists())
                ArchiveFile.Delete();

            if(InstallationDirectory.Exists())
                InstallationDirectory.Delete(true);
        }

        /// <summary>
        /// Deletes this version's folder, then clears the recorded installed version and Installed,
        /// whichever version this instance holds.
        /// </summary>
        public void Uninstall()
        {
            if (InstallationDirectory.Exists())
                InstallationDirectory.Delete(true);
            Env.MachineSettings.InstalledVersion = null;
            Env.SaveMachineSettings();
            Installed = null;
        }


        /// <summary>
        /// Both compare the truncated major.minor versions.
        /// </summary>
        public int CompareTo(TempusVersion other) => Version.CompareTo(other.Version);

        public bool Equals(TempusVersion other) => Version.Equals(other.Version);
    }
}
