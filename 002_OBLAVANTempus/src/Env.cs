/*
 * Keeps one process-wide environment object and routes settings, resolved directories, the shared
 * random generator and settings saving through it. Detect or one of the Set methods must run
 * first, because every settings-based member reads _instance, which starts out null. The nested
 * Prototype subclasses differ only in where settings come from. Development and test build them
 * from the source tree, the installed environment loads them from storage, and Blazor receives
 * them from its host. Directory properties turn the stored path strings into Directory objects
 * through ResolveDirectory.
 */
using Spin.Pillars;
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;
using Spin.Pillars.Logging;
using Spin.Pillars.Time;
using System;
using System.Linq;
using OBLAVAN.Tempus.Config;
using Directory = Spin.Pillars.FileSystem.Directory;

namespace OBLAVAN.Tempus
{
    public static class Env
    {
        /// <summary>
        /// Current environment. Replacing it with another Set call swaps the settings, the Random
        /// generator and the save behaviour for every caller at once.
        /// </summary>
        private static Prototype _instance;

        public static SystemClock Clock { get; private set; } = new SystemClock();
        public static LogScope Log { get; } = Spin.Pillars.Logging.Log.DefaultScope;

        public static bool IsDevelopmentEnvironment => DevelopmentEnv.IsDevelopmentEnvironment;

        #region MachineSettings

        public static MachineSettings MachineSettings => _instance.MachineSettings;

        /// <summary>
        /// Each directory property resolves its path again on every read, so edits to the settings
        /// object take effect without re-initialising. A null path yields a null Directory rather
        /// than an error.
        /// </summary>
        public static Directory DefaultsDirectory
            => _instance.ResolveDirectory(MachineSettings.DefaultsDirectory);

        public static Directory ReportGenerationDirectory
            => _instance.ResolveDirectory(MachineSettings.ReportGenerationDirectory);

        public static Directory InstallationDirectory
            => _instance.ResolveDirectory(MachineSettings.InstallationDirectory);

        public static Directory PackageDirectory
            => _instance.ResolveDirectory(MachineSettings.DownloadDirectory);

        public static Directory InstalledVersionDirectory
            => _instance.ResolveDirectory(MachineSettings.InstalledVersionDirectory);

        public static string InstalledVersion => MachineSettings.InstalledVersion;

        public static string DesiredVersion => MachineSettings.DesiredVersion;

        /// <summary>
        /// A new Uri is built on every read; the constructor throws if the stored address is null
        /// or not an absolute URI.
        /// </summary>
        public static Uri WebDeployAddress => new Uri(MachineSettings.WebDeployAddress);

        #endregion

        #region UserSettings

        public static UserSettings UserSettings => _instance.UserSettings;

        public static Directory CompetitionsDirectory
            => _instance.ResolveDirectory(UserSettings.CompetitionsDirectory);

        public static bool AutoDownloadUpdates => UserSettings.AutoDownloadUpdates;

        public static bool AutoInstallUpdates => UserSettings.AutoInstallUpdates;

        #endregion

        #region Initialization

        public static void Detect()
        {
            if (DevelopmentEnv.IsDevelopmentEnvironment)
                SetDevelopment();
            else
                SetInstalled();
        }

        public static void SetDevelopment()
        {
            _instance = new DevelopmentEnv();
        }

        public static void SetTest()
        {
            _instance = new TestEnv();
        }

        public static void SetInstalled()
        {
            _instance = new InstalledEnv();
        }

        public static void SetBlazor(MachineSettings machineSettings, UserSettings userSettings)
        {
            _instance = new BlazorEnv(machineSettings, userSettings);
        }
        #endregion

        /// <summary>
        /// The setter replaces the generator on the current instance only; a later Set call creates
        /// a new instance with a fresh generator.
        /// </summary>
        public static Random Random
        {
            get => _instance.Random;
            set => _instance.Random = value;
        }

        public static void SaveMachineSettings()
        {
            _instance.SaveMachineSettings();
        }

        public static void SaveUserSettings()
        {
            _instance.SaveUserSettings();
        }

        public abstract class Prototype
        {
            /// <summary>
            /// Unseeded by default; TestEnv replaces it with a fixed seed so runs repeat.
            /// </summary>
            public virtual Random Random { get; set; } = new Random();

            public abstract MachineSettings MachineSettings { get; }
            public abstract UserSettings UserSettings { get; }

            public virtual void SaveMachineSettings()
            {
                MachineSettings.Save();
            }

            public virtual void SaveUserSettings()
            {
                UserSettings.Save();
            }

            public virtual Directory ResolveDirectory(string path)
            {
                return path == null ? null : OsDirectory.Parse(ResolveAliases(path));
            }

            /// <summary>
            /// For a path such as "%Tempus%\Reports", the prefix is replaced by
            /// InstalledVersionDirectory, which is itself resolved through a recursive call.
            /// Environment variables are expanded only inside that substituted part, not in the
            /// rest of the path. Paths without the prefix get ordinary environment-variable
            /// expansion.
            /// </summary>
            protected string ResolveAliases(string path)
            {
                return path.StartsWith("%Tempus%", StringComparison.OrdinalIgnoreCase)
                    ? path.Replace("%Tempus%", ResolveAliases(MachineSettings.InstalledVersionDirectory))
                    : Environment.ExpandEnvironmentVariables(path);
            }
        }

        /// <summary>
        /// Reuses the development directory setup, but seeds Random with 12 so random choices come
        /// out the same on every run.
        /// </summary>
        public class TestEnv : DevelopmentEnv
        {
            public TestEnv()
            {
                Random = new Random(12);
            }
        }

        public class DevelopmentEnv : Prototype
        {
            public static bool IsDevelopmentEnvironment => false;

            public override MachineSettings MachineSettings { get; }
            public override UserSettings UserSettings { get; }

            public DevelopmentEnv()
            {
                // Walks up parent directories from the executing directory to the first one
                // holding Tempus.sln. First throws if none is found, so this environment works
                // only inside the source tree.
                var repoDirectory = OsDirectory.CurrentExecuting.Traverse(x => x.ParentDirectory)
                    .First(x => x.ContainsFile("Tempus.sln"));

                // The reports folder is seeded once by copying the Blazor wwwroot folder. Once it
                // exists it is left untouched, so files already in it are kept.
                var reportsDirectory = repoDirectory.GetDirectory("..\\Working\\Reports");
                if (!reportsDirectory.Exists())
                {
                    var webDirectory = repoDirectory.GetDirectory("OBLAVAN.Tempus.Reports.Blazor\\wwwroot");
                    webDirectory.CopyTo(reportsDirectory, true, true);
                }

                var competitionDirectory = repoDirectory.GetDirectory("..\\Working\\Competitions");
                if (!competitionDirectory.Exists())
                    competitionDirectory.Create();

                // Only these two paths are set. Other MachineSettings paths stay at their
                // defaults, so properties that read them may resolve to null here.
                MachineSettings = new MachineSettings
                {
                    ReportGenerationDirectory = reportsDirectory.PathedName,
                    DefaultsDirectory = repoDirectory.GetDirectory("..\\Assets\\Defaults").PathedName
                };

                UserSettings = new UserSettings
                {
                    CompetitionsDirectory = competitionDirectory.PathedName
                };
            }
        }

        /// <summary>
        /// Loads both settings objects once, at construction; later changes reach storage only
        /// through the Save methods.
        /// </summary>
        public class InstalledEnv : Prototype
        {
            public override MachineSettings MachineSettings { get; }
            public override UserSettings UserSettings { get; }

            public InstalledEnv()
            {
                MachineSettings = MachineSettings.Load();
                UserSettings = UserSettings.Load();
            }
        }

        /// <summary>
        /// Settings come from the caller. Both save methods throw NotImplementedException, so
        /// nothing may save settings while this environment is active.
        /// </summary>
        public class BlazorEnv : Prototype
        {
            public override MachineSettings MachineSettings { get; }
            public override UserSettings UserSettings { get; }

            public override void SaveMachineSettings()
            {
                throw new NotImplementedException();
            }

            public override void SaveUserSettings()
            {
                throw new NotImplementedException();
            }

            public BlazorEnv(MachineSettings machineSettings, UserSettings userSettings)
            {
                MachineSettings = machineSettings;
                UserSettings = userSettings;
            }
        }
    }
}
