/*
 * Holds one round's seeding style and four ordered lists of metric selectors: seeding, lane
 * positions, direct qualifiers and extra qualifiers. Parse builds an instance from a configuration
 * JObject and leaves every missing list null. SetDefaults then fills those nulls from another
 * instance. The ISerializable members save and restore the same data and convert data saved before
 * version 4.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Config;

public class RoundSettings : ISerializable
{
    public SeedingStyle SeedingStyle { get; private set; }

    public List<MetricSelector> Seeding { get; private set; }

    public List<MetricSelector> LanePosition { get; private set; }

    public List<MetricSelector> DirectQualifiers { get; private set; }

    public List<MetricSelector> ExtraQualifiers { get; private set; }

    /// <summary>
    /// Reads "Seeding Style", "Seed" and "Lane Positions" from the top level, and "Direct" and
    /// "Extra" from a nested "Qualification" object, all as optional properties. An absent list, or
    /// a "Qualification" that is missing or not an object, leaves that list null. The style gets
    /// Serpentine as its fallback.
    /// </summary>
    public static RoundSettings Parse(JObject source)
    {
        return new RoundSettings
        {
            SeedingStyle = source.ParseProperty<SeedingStyle>("Seeding Style", false).OrDefault(SeedingStyle.Serpentine).Value,
            Seeding = source.ParseProperty<MetricSelector[]>("Seed", false)?.Value?.ToList(),
            LanePosition = source.ParseProperty<MetricSelector[]>("Lane Positions", false).Value?.ToList(),
            DirectQualifiers = ((source["Qualification"] as JObject)?.ParseProperty<MetricSelector[]>("Direct", required: false).Value)?.ToList(),
            ExtraQualifiers = ((source["Qualification"] as JObject)?.ParseProperty<MetricSelector[]>("Extra", required: false).Value)?.ToList()
        };
    }

    /// <summary>
    /// Only lists that are still null take a copy of the matching default list, so lists given in
    /// the source win; each copy is a new List, so changing its entries later leaves the defaults
    /// unchanged. SeedingStyle is not touched here.
    /// </summary>
    public void SetDefaults(RoundSettings defaults)
    {
        Seeding = Seeding ?? (Seeding = defaults.Seeding.ToList());
        LanePosition = LanePosition ?? (LanePosition = defaults.LanePosition.ToList());
        DirectQualifiers = DirectQualifiers ?? (DirectQualifiers = defaults.DirectQualifiers.ToList());
        ExtraQualifiers = ExtraQualifiers ?? (ExtraQualifiers = defaults.ExtraQualifiers.ToList());
    }

    /// <summary>
    /// Clones each selector in all four lists, so every list must be non-null, for example after
    /// SetDefaults or Deserialize.
    /// </summary>
    public RoundSettings Clone()
    {
        return new RoundSettings
        {
            SeedingStyle = SeedingStyle,
            Seeding = Seeding.Select(x => x.Clone()).ToList(),
            LanePosition = LanePosition.Select(x => x.Clone()).ToList(),
            DirectQualifiers = DirectQualifiers.Select(x => x.Clone()).ToList(),
            ExtraQualifiers = ExtraQualifiers.Select(x => x.Clone()).ToList()
        };
    }

    /// <summary>
    /// Writes the style and the four lists under fixed keys, which Deserialize reads back for
    /// version 4 and later.
    /// </summary>
    void ISerializable.SerializeTo(IO.JsonSerializer json)
    {
        json.Write("SeedingStyle", this.SeedingStyle);
        json.Write("Seeding", Seeding);
        json.Write("LanePosition", LanePosition);
        json.Write("DirectQualifiers", DirectQualifiers);
        json.Write("ExtraQualifiers", ExtraQualifiers);
    }

    void ISerializable.Deserialize(JsonDeserializer json)
    {
        // Data older than version 4 stores each list as v3 ranking factors, which are converted
        // one at a time with Upgrade. SeedingStyle is not read on this path and keeps its current
        // value.
        if (json.Version < 4)
        {
            Seeding = json.Read<IEnumerable<IO.v3.RankingFactor>>("Seeding").Select(x => x.Upgrade()).ToList();
            LanePosition = json.Read<IEnumerable<IO.v3.RankingFactor>>("LanePosition").Select(x => x.Upgrade()).ToList();
            DirectQualifiers = json.Read<IEnumerable<IO.v3.RankingFactor>>("DirectQualifiers").Select(x => x.Upgrade()).ToList();
            ExtraQualifiers = json.Read<IEnumerable<IO.v3.RankingFactor>>("ExtraQualifiers").Select(x => x.Upgrade()).ToList();
            return;
        }

        this.SeedingStyle = json.Read<SeedingStyle>("SeedingStyle");
        Seeding = json.Read<List<MetricSelector>>("Seeding");
        LanePosition = json.Read<List<MetricSelector>>("LanePosition");
        DirectQualifiers = json.Read<List<MetricSelector>>("DirectQualifiers");
        ExtraQualifiers = json.Read<List<MetricSelector>>("ExtraQualifiers");
    }
}
