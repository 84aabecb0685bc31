/*
 * Stores per-machine paths, version strings and a deploy address in a JSON file, by default
 * MachineSettings.json in Tempus\Config under the common application data folder. Load() with no
 * argument creates and saves a defaulted file on first use. Load(file) and LoadAsync(file) instead
 * return an empty, unsaved object when the file is missing. Save writes through JsonSerializer,
 * which calls SerializeTo. MachineSettingsFile is not part of the JSON and is set only by
 * Create(file).
 */
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Diagnostics.CodeAnalysis;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config;

using Spin.Pillars;
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;

using System;
using System.Threading.Tasks;

public class MachineSettings : ISerializable
{
    public string DefaultsDirectory { get; set; }
    public string ReportGenerationDirectory { get; set; }

    public string InstallationDirectory { get; set; }
    public string DownloadDirectory { get; set; }
    public string InstalledVersionDirectory { get; set; }
    public string InstalledVersion { get; set; }
    public string DesiredVersion { get; set; }
    public string WebDeployAddress { get; set; }

    /// <summary>
    /// Not serialized; Parse and Load(file) leave it null.
    /// </summary>
    public File MachineSettingsFile { get; set; }

    public static OsFile DefaultFile { get; }

    /// <summary>
    /// Runs once, before the type is first used, so DefaultFile is fixed for the life of the
    /// process.
    /// </summary>
    static MachineSettings()
    {
        DefaultFile = OsDirectory.Parse(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).GetDirectory(@"Tempus\Config").GetFile("MachineSettings.json");
    }

    /// <summary>
    /// The %...% tokens are stored as written, and nothing in this class expands them.
    /// InstalledVersion is not touched and keeps its current value.
    /// </summary>
    public void SetDefaults()
    {
        DefaultsDirectory = @"%Tempus%\Defaults";
        ReportGenerationDirectory = @"%Tempus%\Reports";
        InstallationDirectory = @"%ProgramFiles%\Tempus";
        InstalledVersionDirectory = null;
        DownloadDirectory = @"%ProgramData%\Tempus\Versions";
        DesiredVersion = null;
        WebDeployAddress = "https://releases.example";
    }
    public static async Task<MachineSettings> LoadAsync(File file)
    {
        if (await file.ExistsAsync())
        {
            return Parse(await file.ReadAllTextAsync());
        }
        else
        {
            // Unlike Load(), this path neither applies SetDefaults nor writes a file, so every
            // string property is null.
            return new MachineSettings();
        }
    }

    public static MachineSettings Load(File file)
    {
        if (!file.Exists())
        {
            return new MachineSettings();
        }
        else
        {
            return Parse(file.ReadAllText());
        }
    }

    public static MachineSettings Parse(string json)
    {
        return JsonDeserializer.Parse<MachineSettings>(json);
    }

    public static MachineSettings Load()
    {
        if (!DefaultFile.Exists())
        {
            // On first run the file is written with defaults, so later loads read it.
            return Create(DefaultFile);
        }

        return Load(DefaultFile);
    }

    public static MachineSettings Create(File file)
    {
        var preferences = new MachineSettings();
        preferences.SetDefaults();
        preferences.MachineSettingsFile = file;
        preferences.Save(file);

        return preferences;
    }

    /// <summary>
    /// In-memory only: no file is written and MachineSettingsFile stays null.
    /// </summary>
    public static MachineSettings Create()
    {
        var preferences = new MachineSettings();
        preferences.SetDefaults();

        return preferences;
    }

    /// <summary>
    /// Once the file is deleted, the next Load() finds no file and recreates it with defaults.
    /// </summary>
    public static void Reset()
    {
        if (DefaultFile.Exists())
        {
            DefaultFile.Delete();
        }

        Create();
    }

    /// <summary>
    /// Always targets DefaultFile, whatever MachineSettingsFile holds.
    /// </summary>
    public void Save()
    {
        Save(DefaultFile);
    }

    public void Save(File file)
    {
        // The folder may not exist on a fresh machine, so it is created first to let the write
        // succeed.
        if (!file.ParentDirectory.Exists())
        {
            file.ParentDirectory.Create();
        }

        file.Write(JsonSerializer.Serialize(this), true);
    }

    public void SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(DefaultsDirectory), DefaultsDirectory);
        json.Write(nameof(ReportGenerationDirectory), ReportGenerationDirectory);
        json.Write(nameof(InstallationDirectory), InstallationDirectory);
        json.Write(nameof(DownloadDirectory), DownloadDirectory);
        json.Write(nameof(InstalledVersionDirectory), InstalledVersionDirectory);
        json.Write(nameof(InstalledVersion), InstalledVersion);
        json.Write(nameof(DesiredVersion), DesiredVersion);
        json.Write(nameof(WebDeployAddress), WebDeployAddress);
    }

    public void Deserialize(JsonDeserializer json)
    {
        DefaultsDirectory = json.Read<string>(nameof(DefaultsDirectory));
        ReportGenerationDirectory = json.Read<string>(nameof(ReportGenerationDirectory));
        InstallationDirectory = json.Read<string>(nameof(InstallationDirectory));
        DownloadDirectory = json.Read<string>(nameof(DownloadDirectory));
        InstalledVersionDirectory = json.Read<string>(nameof(InstalledVersionDirectory));
        InstalledVersion = json.Read<string>(nameof(InstalledVersion));
        DesiredVersion = json.Read<string>(nameof(DesiredVersion));
        WebDeployAddress = json.Read<string>(nameof(WebDeployAddress));
    }
}
