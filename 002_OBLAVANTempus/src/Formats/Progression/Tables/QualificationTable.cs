/*
 * Reads qualification tables from a plain-text file of bracketed section headers and round lines,
 * or from a JSON array of table objects. Each table is filled with race configurations by passing
 * its round lines, in order, to RoundConfiguration.Parse, and a new configuration starts once the
 * current one holds a Final group. Before a table is yielded, each of its configurations infers
 * its group letters and rank offsets, and the table is validated, which runs a progression for
 * every configuration. The parsers yield lazily, so format and validation errors surface while the
 * caller enumerates.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spin.Pillars.FileSystem;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression.Tables;

public class QualificationTable : ISerializable
{
	#region Static

	/// <summary>
	/// Matches headers such as "[Name]:4-6": the bracketed text becomes the name, the first single
	/// digit becomes SkatersInAFinal and the second becomes MaxSkatersOnLine.
	/// </summary>
	private static Regex _sectionParser = new Regex(@"\[(?<text>[^\]]+)\]:((?<afinal>\d)-(?<maxonline>\d))", RegexOptions.Compiled);
	/// <summary>
	/// Everything from the first '#' to the end of a line is treated as a comment.
	/// </summary>
	private static Regex _commentParser = new Regex(@"#.*", RegexOptions.Compiled);

	private static string RemoveComments(string line)
	{
		return _commentParser.Replace(line, String.Empty).Trim();
	}

	public static async Task<IEnumerable<QualificationTable>> LoadAsync(File file)
	{
		if (file.Extension == "txt")
			return ParseText(await file.ReadAllLinesAsync());

		if (file.Extension == "json")
			return await ParseJsonAsync(file).ToListAsync();

		throw new NotSupportedException("File type " + file.Extension + " not supported");
	}

	public static IEnumerable<QualificationTable> Load(File file)
	{
		if (file.Extension == "txt")
			return ParseText(file.ReadAllLines());
		// Unlike the async path, this returns a lazy sequence, so JSON parsing and validation run
		// only when the result is enumerated.
		if (file.Extension == "json")
			return ParseJson(file);
		throw new NotSupportedException("File type " + file.Extension + " not supported");
	}

	public static IEnumerable<QualificationTable> ParseText(File file)
	{
		return ParseText(file.ReadAllLines());
	}

	public static async IAsyncEnumerable<QualificationTable> ParseJsonAsync(File file)
	{
		var root = JsonConvert.DeserializeObject<JArray>(await file.ReadAllTextAsync());

		foreach (JObject obj in root)
		{
			// Each object needs Name, Qualifying Skaters and Max Skaters on Line, and the second
			// of these is stored as SkatersInAFinal.
			var row = new QualificationTable(obj.ParseProperty<string>("Name", required: true).Value,
				obj.ParseProperty<int>("Qualifying Skaters", required: true).Value,
				obj.ParseProperty<int>("Max Skaters on Line", required: true).Value);

			RaceConfiguration race = null;
			foreach (var round in obj.ParseProperty<string[]>("Rounds", required: true).Value)
			{
				// A Final group closes a configuration, and the next round string opens a new one,
				// so each configuration runs from its earliest rounds up to its final.
				if ((race == null) || (race.Groups.Any(x => x.Type == Round.Final)))
					row.Races.Add(race = new RaceConfiguration(row));
				race.Groups.AddRange(RoundConfiguration.Parse(row, round));
			}

			foreach (var r in row.Races)
			{
				r.InferUnspecifiedParameters(row);
			}

			row.Validate();

			yield return row;
		}
	}

	public static IEnumerable<QualificationTable> ParseJson(File file)
	{
		var root = JsonConvert.DeserializeObject<JArray>(file.ReadAllText());

		foreach (JObject obj in root)
		{
			var row = new QualificationTable(obj.ParseProperty<string>("Name", required: true).Value,
				obj.ParseProperty<int>("Qualifying Skaters", required: true).Value,
				obj.ParseProperty<int>("Max Skaters on Line", required: true).Value);

			RaceConfiguration race = null;
			foreach (var round in obj.ParseProperty<string[]>("Rounds", required: true).Value)
			{
				if ((race == null) || (race.Groups.Any(x => x.Type == Round.Final)))
					row.Races.Add(race = new RaceConfiguration(row));
				race.Groups.AddRange(RoundConfiguration.Parse(row, round));
			}

			foreach (var r in row.Races)
			{
				r.InferUnspecifiedParameters(row);
			}

			row.Validate();

			yield return row;
		}
	}

	public static IEnumerable<QualificationTable> ParseText(IEnumerable<string> lines)
	{
		QualificationTable row = null;
		RaceConfiguration race = null;
		foreach (var line in lines.Select(RemoveComments).Where(x => !String.IsNullOrEmpty(x)))
		{
			var match = _sectionParser.Match(line);
			// A new header finishes the previous table, which is completed and yielded before the
			// new one is started.
			if (match.Success)
			{
				if (row != null)
				{
					foreach (var r in row.Races)
					{
						r.InferUnspecifiedParameters(row);
					}

					row.Validate();

					yield return row;
				}

				row = new QualificationTable(match.Groups["text"].Value, Int32.Parse(match.Groups["afinal"].Value),
					Int32.Parse(match.Groups["maxonline"].Value));
			}
			else
			{
				// Round lines that come before the first header have no table to belong to.
				if (row == null)
					throw new Exception("Unable to find the first qualification table description");
				if ((race == null) || (race.Groups.Any(x => x.Type == Round.Final)))
					row.Races.Add(race = new RaceConfiguration(row));
				race.Groups.AddRange(RoundConfiguration.Parse(row, line));
			}
		}

		// The last table has no header after it, so it is finished here once the loop ends.
		foreach (var r in row.Races)
		{
			r.InferUnspecifiedParameters(row);
		}

		row.Validate();

		yield return row;
	}

	#endregion Static

	public string Name { get; private set; }

	public int SkatersInAFinal { get; private set; }

	public int MaxSkatersOnLine { get; private set; }

	public List<RaceConfiguration> Races { get; private set; } = new List<RaceConfiguration>();

	/// <summary>
	/// Returns the progression race group for the specified number of skaters
	/// </summary>
	/// <param name="skaters">The number of skaters</param>
	/// <returns>The progression race group</returns>
	public RaceConfiguration this[int skaters]
	{
		// Picks the first configuration whose Final groups add up to the requested skater count,
		// and throws rather than returning null when none match.
		get { return Races.FirstOrDefault(x => x.Skaters == skaters) ?? throw new Exception($"Configuration table '{Name}' does not contain an entry for {skaters} skaters"); }
	}

	public QualificationTable(string name, int skatersInAFinal, int maxSkatersOnLine)
	{
		if (String.IsNullOrWhiteSpace(name))
			throw new ArgumentNullException("name");

		Name = name;
		SkatersInAFinal = skatersInAFinal;
		MaxSkatersOnLine = maxSkatersOnLine;
	}

	public QualificationTable Clone()
	{
		var clone = new QualificationTable(Name, SkatersInAFinal, MaxSkatersOnLine);
		// Each configuration is cloned with the new table as its owner, so the copy's
		// back-references point at the clone.
		clone.Races = Races.Select(x => x.Clone(clone)).ToList();
		return clone;
	}

	public void Validate()
	{
		foreach (var race in Races)
		{
			race.Validate();
		}
	}

	public override string ToString()
	{
		return Name;
	}

	#region ISerializable

	void ISerializable.SerializeTo(JsonSerializer json)
	{
		json.Write("Name", Name);
		json.Write("SkatersInAFinal", SkatersInAFinal);
		json.Write("MaxSkatersOnLine", MaxSkatersOnLine);
		json.Write("Races", Races);
	}

	void ISerializable.Deserialize(JsonDeserializer json)
	{
		Name = json.Read<string>("Name");
		SkatersInAFinal = json.Read<int>("SkatersInAFinal");
		MaxSkatersOnLine = json.Read<int>("MaxSkatersOnLine");
		Races = json.Read<List<RaceConfiguration>>("Races");
	}

	#endregion ISerializable
}
