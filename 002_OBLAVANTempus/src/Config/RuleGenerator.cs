/*
 * Turns a JSON object of named rule sets into parsed Rules objects. It resolves each set's
 * "Inherits" chain and can overlay a qualification table on the result. Sets marked with
 * "Qualification Table" cannot be requested on their own; they are only merged onto a root set.
 * Each request composes a fresh deep-cloned JObject, so generating rules never changes Source.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spin.Pillars.FileSystem;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OBLAVAN.Tempus.Config;

public class RuleGenerator
{
    private Dictionary<string, PointSchedule> _points;
    /// <summary>
    /// Keyed by the value of each set's "Qualification Table" property, not by the set's own name
    /// in the source object.
    /// </summary>
    private Dictionary<string, JObject> _qualificationTables;
    private Dictionary<string, JObject> _rules;

    public static async Task<RuleGenerator> LoadAsync(File file, Dictionary<string, PointSchedule> points)
    {
        return new RuleGenerator(JsonConvert.DeserializeObject<JObject>(await file.ReadAllTextAsync()), points);
    }

    public static RuleGenerator Load(File file, Dictionary<string, PointSchedule> points)
    {
        return new RuleGenerator(JsonConvert.DeserializeObject<JObject>(file.ReadAllText()), points);
    }

    public Rules OBLAVANStandard => this["OBLAVAN Standard Competition"];
    public Rules OBLAVANSelection => this["OBLAVAN Selection Competition"];

    internal JObject Source { get; private set; }
    /// <summary>
    /// Every rule set except the qualification table sets, which cannot be requested directly.
    /// </summary>
    public IEnumerable<string> RootRules => _rules.Keys.Where(x => !_rules[x].ContainsKey("Qualification Table"));

    /// <summary>
    /// The key pairs the rule name with the table name, which is null when no table is requested.
    /// </summary>
    private Dictionary<(string ruleName, string qualificationTable), Rules> _cache = new Dictionary<(string ruleName, string qualificationTable), Rules>();

    public RuleGenerator(JObject rules, Dictionary<string, PointSchedule> points)
    {
        if (points == null)
            throw new System.ArgumentNullException(nameof(points));
            
        _points = points;

        Source = rules;

        Parse(rules);
    }

    private void Parse(JObject rules)
    {
        // Every top-level property must hold an object, or the cast throws; two sets naming the
        // same table make ToDictionary throw.
        _rules = rules.Properties().ToDictionary(x => x.Name, x => (JObject)x.Value);
        _qualificationTables = _rules.Values
            .Where(x => x.ContainsKey("Qualification Table"))
            .ToDictionary(x => x.Value<string>("Qualification Table"));
    }

    public Rules this[string ruleName, string qualificationTable]
    {
        get
        {
            if (!_cache.TryGetValue((ruleName, qualificationTable), out var rules))
                rules = GenerateRules(ruleName, qualificationTable);

            return rules;
        }
    }

    public Rules this[string ruleName] => this[ruleName, null];

    /// <summary>
    /// A blank or unknown table name is ignored, and the Rules keep the plain name. For example,
    /// "Standard" with table "Final" is named "Standard (Final)".
    /// </summary>
    private Rules GenerateRules(string ruleName, string qualificationTable)
    {
        var root = Compose(ruleName);
        var rulesName = ruleName;

        if (!string.IsNullOrWhiteSpace(qualificationTable))
        {
            if (_qualificationTables.TryGetValue(qualificationTable, out var table))
            {
                root.Merge(table, _mergeSettings);
                rulesName = $"{ruleName} ({qualificationTable})";
            }
        }

        return Rules.Parse(rulesName, root, _points);
    }

    /// <summary>
    /// Resolves inheritance recursively: the parent chain is composed first, then a clone of this
    /// set is merged over it. If A inherits B and both define "Seed", A's array is kept. A parent
    /// that is itself a qualification table fails the check in the recursive call.
    /// </summary>
    private JObject Compose(string ruleName)
    {
        if (!_rules.TryGetValue(ruleName, out var rules))
            throw new System.ArgumentException(ruleName + " is not a valid rule set name");

        if (rules.ContainsKey("Qualification Table"))
            throw new System.ArgumentException("Qualification table rules cannot be specified directly");

        if (!rules.ContainsKey("Inherits"))
            return (JObject)rules.DeepClone();

        var name = rules.Value<string>("Inherits");

        if (!_rules.TryGetValue(name, out var parent))
            throw new System.Exception($"'{ruleName}' inherits '{name}', but '{name}' is not a valid rule set");

        rules = (JObject)rules.DeepClone();
        var root = Compose(name);
        root.Merge(rules, _mergeSettings);
        rules = root;

        return rules;
    }


    /// <summary>
    /// Replace makes an array in the overriding object take the place of the inherited array,
    /// instead of being combined with it.
    /// </summary>
    private static Newtonsoft.Json.Linq.JsonMergeSettings _mergeSettings = new Newtonsoft.Json.Linq.JsonMergeSettings
    {
        MergeArrayHandling = MergeArrayHandling.Replace
    };
}
