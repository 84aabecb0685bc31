/*
 * Gathers the reference data a competition setup draws on: organizations, point schedules keyed by
 * name, qualification tables and a rule generator. Load and LoadAsync read them from four fixed
 * files in one settings directory. SerializeTo and Deserialize pack the same data into a single
 * JSON object, storing the rules as their source text. Point schedules are always built before the
 * rule generator, which receives the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OBLAVAN.Tempus.Formats.Progression.Tables;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Config;

using Spin.Pillars;
using Spin.Pillars.FileSystem;

public class Presets : ISerializable
{
    public static async Task<Presets> LoadAsync(Directory settingsDirectory)
    {
        var points = await PointSchedule.LoadAsync(settingsDirectory.GetFile("Points.json"));
        // ToDictionary throws if two schedules share a Name or a Name is null, so every name in
        // Points.json must be set and unique.
        var pointSchedules = points.ToDictionary(x => x.Name);
        var orgs = await Organizations.LoadAsync(settingsDirectory.GetFile("Organizations.json"));
        var qualificationTables = (await QualificationTable.LoadAsync(settingsDirectory.GetFile("QualificationTables.txt"))).ToList();
        // Needs pointSchedules, so this must come after the dictionary step.
        var rules = await RuleGenerator.LoadAsync(settingsDirectory.GetFile("Rules.json"), pointSchedules);

        return new Presets(orgs, pointSchedules, qualificationTables, rules);
    }

    public static Presets Load(Directory settingsDirectory)
    {
        var points = PointSchedule.Load(settingsDirectory.GetFile("Points.json"));
        var pointSchedules = points.ToDictionary(x => x.Name);
        var orgs = Organizations.Load(settingsDirectory.GetFile("Organizations.json"));
        var qualificationTables = QualificationTable.Load(settingsDirectory.GetFile("QualificationTables.txt")).ToList();
        var rules = RuleGenerator.Load(settingsDirectory.GetFile("Rules.json"), pointSchedules);

        return new Presets(orgs, pointSchedules, qualificationTables, rules);
    }

    public Presets(Organizations organizations, Dictionary<string,PointSchedule> pointSchedules, List<QualificationTable> qualificationTables, RuleGenerator rules)
    {
        Organizations = organizations;
        PointSchedules = pointSchedules;
        QualificationTables = qualificationTables;
        Rules = rules;
    }

    /// <summary>
    /// The constructor and Deserialize both replace these initializers.
    /// </summary>
    public Organizations Organizations { get; private set; } = new Organizations();
    public Dictionary<string, PointSchedule> PointSchedules { get; private set; } = new Dictionary<string, PointSchedule>();
    public List<QualificationTable> QualificationTables { get; private set; }
    public RuleGenerator Rules { get; private set; }

    public void SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(Organizations), Organizations.AsEnumerable());
        json.Write(nameof(PointSchedules), PointSchedules.Values);
        json.Write(nameof(QualificationTables), QualificationTables);
        // The rules are kept under the key RuleSource as compact JSON text of their source, not as
        // a nested object.
        json.Write("RuleSource", Rules.Source.ToString(Newtonsoft.Json.Formatting.None));
    }

    public void Deserialize(JsonDeserializer json)
    {
        Organizations = new Organizations(json.Read<IEnumerable<Organization>>(nameof(Organizations)));
        PointSchedules = json.Read<IEnumerable<PointSchedule>>(nameof(PointSchedules)).ToDictionary(x => x.Name);
        QualificationTables = json.Read<IEnumerable<QualificationTable>>(nameof(QualificationTables)).ToList();
        // Runs after PointSchedules is rebuilt, because the generator takes it. The cast throws if
        // RuleSource holds JSON that is not an object.
        Rules = new RuleGenerator((Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(json.Read<string>("RuleSource")), PointSchedules);
    }
}
