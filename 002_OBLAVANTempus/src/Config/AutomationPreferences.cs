/*
 * Holds the switches for automatic steps (qualifying, seeding, awarding points, printing, saving
 * reports) and round-trips them through JSON under each property's own name. Three shared presets
 * cover common setups. Load and LoadAsync fall back to the Default preset when the file is absent;
 * otherwise they pass the file text to Parse, which goes through JsonDeserializer and so through
 * Deserialize. Clone gives an independent copy, which matters because the presets and a loaded
 * fallback are shared static instances.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config;

using Spin.Pillars;
using Spin.Pillars.FileSystem;
using Spin.Pillars.FileSystem.OS;

using System;
using System.Threading.Tasks;

public class AutomationPreferences : ISerializable
{
    public bool AutoQualifySkaters { get; set; } = false;
    public bool AutoSeedRounds { get; set; } = false;
    public bool AutoSeedDistances { get; set; } = false;
    public bool AutoAwardPoints { get; set; } = false;
    /// <summary>
    /// Nullable int: null in None and Full, 1 in Default.
    /// </summary>
    public int? AutoPrintResults { get; set; } = null;
    public int? AutoPrintStartLists { get; set; } = null;
    public string AutoSaveReportDirectory { get; set; } = null;
    public bool AutoSaveResults { get; set; }
    public bool AutoSaveStartLists { get; set; }
    public bool AutoSaveSeedReports { get; set; }

    /// <summary>
    /// Every property keeps its initializer: all flags are false, both print values are null and
    /// the directory is null.
    /// </summary>
    public static AutomationPreferences None { get; } = new AutomationPreferences();
    /// <summary>
    /// This is one shared object with settable properties, so a change to it is seen by every
    /// caller. Clone it before editing.
    /// </summary>
    public static AutomationPreferences Default { get; } = new AutomationPreferences()
    {
        AutoQualifySkaters = true,
        AutoAwardPoints = true,
        AutoPrintResults = 1,
        AutoPrintStartLists = 1
    };

    /// <summary>
    /// AutoPrintResults and AutoPrintStartLists stay null here, unlike in Default.
    /// </summary>
    public static AutomationPreferences Full { get; } = new AutomationPreferences()
    {
        AutoQualifySkaters = true,
        AutoAwardPoints = true,
        AutoSeedDistances = true,
        AutoSeedRounds = true
    };
    public static async Task<AutomationPreferences> LoadAsync(File file)
    {
        if (await file.ExistsAsync())
        {
            return Parse(await file.ReadAllTextAsync());
        }
        else
        {
            // Returns the shared Default object itself, not a copy.
            return Default;
        }
    }

    public static AutomationPreferences Load(File file)
    {
        if (!file.Exists())
        {
            return Default;
        }
        else
        {
            return Parse(file.ReadAllText());
        }
    }

    public static AutomationPreferences Parse(string json)
    {
        return JsonDeserializer.Parse<AutomationPreferences>(json);
    }

    /// <summary>
    /// Builds a new object on every access. The copy is shallow, but every field is a value or an
    /// immutable string, so edits to the copy never reach the source.
    /// </summary>
    public AutomationPreferences Clone => new AutomationPreferences
    {
        AutoQualifySkaters = AutoQualifySkaters,
        AutoSeedRounds = AutoSeedRounds,
        AutoSeedDistances = AutoSeedDistances,
        AutoAwardPoints = AutoAwardPoints,
        AutoPrintResults = AutoPrintResults,
        AutoPrintStartLists = AutoPrintStartLists,
        AutoSaveReportDirectory=AutoSaveReportDirectory,
        AutoSaveResults= AutoSaveResults,
        AutoSaveStartLists= AutoSaveStartLists,
        AutoSaveSeedReports= AutoSaveSeedReports
    };

    /// <summary>
    /// Overwrites all ten properties and must stay in step with SerializeTo. The keys come from
    /// nameof, so renaming a property changes its JSON key and stops it matching existing files.
    /// </summary>
    public void Deserialize(JsonDeserializer json)
    {
        AutoQualifySkaters = json.Read<bool>(nameof(AutoQualifySkaters));
        AutoSeedRounds = json.Read<bool>(nameof(AutoSeedRounds));
        AutoSeedDistances = json.Read<bool>(nameof(AutoSeedDistances));
        AutoAwardPoints = json.Read<bool>(nameof(AutoAwardPoints));
        AutoPrintResults = json.Read<int?>(nameof(AutoPrintResults));
        AutoPrintStartLists = json.Read<int?>(nameof(AutoPrintStartLists));
        AutoSaveReportDirectory = json.Read<string>(nameof(AutoSaveReportDirectory));
        AutoSaveResults = json.Read<bool>(nameof(AutoSaveResults));
        AutoSaveStartLists = json.Read<bool>(nameof(AutoSaveStartLists));
        AutoSaveSeedReports = json.Read<bool>(nameof(AutoSaveSeedReports));
    }
    public void SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(AutoQualifySkaters), AutoQualifySkaters);
        json.Write(nameof(AutoSeedRounds), AutoSeedRounds);
        json.Write(nameof(AutoSeedDistances), AutoSeedDistances);
        json.Write(nameof(AutoAwardPoints), AutoAwardPoints);
        json.Write(nameof(AutoPrintResults), AutoPrintResults);
        json.Write(nameof(AutoPrintStartLists), AutoPrintStartLists);
        json.Write(nameof(AutoSaveReportDirectory), AutoSaveReportDirectory);
        json.Write(nameof(AutoSaveResults), AutoSaveResults);
        json.Write(nameof(AutoSaveStartLists), AutoSaveStartLists);
        json.Write(nameof(AutoSaveSeedReports), AutoSaveSeedReports);
    }
}
