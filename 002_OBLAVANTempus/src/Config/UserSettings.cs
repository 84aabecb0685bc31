/*
 * Keeps per-user application settings, meaning the competitions folder and two update switches, in
 * a JSON file under the user's application data folder. Load without arguments reads that file or,
 * when it is absent, creates it with default values. Save writes the settings back and creates the
 * folder first if needed.
 */
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;
using System;
using System.Threading.Tasks;
using OBLAVAN.Tempus.IO;


namespace OBLAVAN.Tempus.Config
{
    public class UserSettings : ISerializable
    {
        /// <summary>
        /// Set once by the static constructor to Tempus\Config\UserSettings.json under the roaming
        /// application data folder.
        /// </summary>
        public static OsFile DefaultFile { get; }

        public string CompetitionsDirectory { get; set; }


        public bool AutoDownloadUpdates { get; set; }
        public bool AutoInstallUpdates { get; set; }

        /// <summary>
        /// A missing file gives a bare instance, not the defaults: both update flags are false and
        /// the competitions directory is null.
        /// </summary>
        public static async Task<UserSettings> LoadAsync (File file)
        {
            if(await file.ExistsAsync ())
            {
                return Parse(await file.ReadAllTextAsync ());
            }

            return new UserSettings();
        }
        public static UserSettings Load(File file)
        {
            if (!file.Exists ())
            {
                return new UserSettings();
            }

            return Parse (file.ReadAllText ());
        }
        public static UserSettings Parse(string json) => JsonDeserializer.Parse<UserSettings>(json);


        public static UserSettings Load() => DefaultFile.Exists() ? Load(DefaultFile) : Create(DefaultFile);
        /// <summary>
        /// Writes the default values to the given file as well as returning them.
        /// </summary>
        public static UserSettings Create(File file)
        {
            var settings = new UserSettings
            {
                AutoDownloadUpdates = true,
                AutoInstallUpdates = true,
                CompetitionsDirectory = "%UserProfile%\\Documents\\Tempus\\Competitions",
            };
            settings.Save(file);

            return settings;
        }

        /// <summary>
        /// Removes the default settings file when it exists.
        /// </summary>
        public static void Reset ()
        {
            if(DefaultFile.Exists ())
            {
                DefaultFile.Delete();
            }

            Create();
        }

        /// <summary>
        /// Builds the default values in memory only; unlike Create(File), it writes nothing to
        /// disk.
        /// </summary>
        public static UserSettings Create ()
        {
            var settings = new UserSettings();
            settings.SetDefaults();
            
            return settings;
        }


        static UserSettings()
        {
            DefaultFile = OsDirectory.Parse(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).GetDirectory("Tempus\\Config").GetFile("UserSettings.json");
        }

        public void Save()
        {
            Save(DefaultFile);
        }

        public void Save (File file)
        {
            // The parent folder is created first so that the first save on a new machine has
            // somewhere to write.
            if(!file.ParentDirectory.Exists ())
            {
                file.ParentDirectory.Create();
            }
            file.Write(JsonSerializer.Serialize (this), encoding: null);
        }

        private void SetDefaults()
        {
            AutoDownloadUpdates = true;
            AutoInstallUpdates = true;

            CompetitionsDirectory = "%UserProfile%\\Documents\\Tempus\\Competitions";
        }

        public void Deserialize(JsonDeserializer json)
        {
            CompetitionsDirectory = json.Read<string>(nameof(CompetitionsDirectory));
            AutoDownloadUpdates = json.Read<bool>(nameof(AutoDownloadUpdates));
            AutoInstallUpdates = json.Read<bool>(nameof(AutoInstallUpdates));
        }

        public void SerializeTo(JsonSerializer json)
        {
            json.Write(nameof(CompetitionsDirectory), CompetitionsDirectory);
            json.Write(nameof(AutoDownloadUpdates), AutoDownloadUpdates);
            json.Write(nameof(AutoInstallUpdates), AutoInstallUpdates);
        }
    }
}
