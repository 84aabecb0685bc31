/*
 * Holds the ordered round groups for one field size in a qualification table. The size is the
 * total skater count of its Final groups, and the table's indexer uses that total to find it.
 * After parsing, the groups are checked for order and given letters and rank offsets, and Validate
 * runs a full progression over them.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression.Tables;

public class RaceConfiguration : ISerializable
{
	public QualificationTable QualificationTable { get; private set; }

	public List<RoundConfiguration> Groups { get; set; } = new List<RoundConfiguration>();

	public Round HighestRound
	{
		// Returns the round type with the lowest numeric value, which the ordering check treats as
		// the earliest, and throws if there are no groups.
		get { return Groups.Select(x => x.Type).Distinct().OrderBy(x => (int) x).First(); }
	}

	public int Skaters
	{
		get { return Groups.Where(x => x.Type == Round.Final).Sum(x => x.Skaters); }
	}

	public RaceConfiguration(QualificationTable qualificationTable)
	{
		this.QualificationTable = qualificationTable ?? throw new ArgumentNullException("qualificationTable");
	}

	public void InferUnspecifiedParameters(QualificationTable qt)
	{
		AssertRoundsInOrder();
		AssignGroupLetters();
		AssignRankOffset();
	}

	private void AssignRankOffset()
	{
		foreach (var g in Groups.GroupBy(x => x.Type))
		{
			int offset = 0;
			foreach (var rg in g)
			{
				// Offsets are cumulative and include the group itself, so Final groups of 4 and 6
				// skaters get offsets of 4 and 10.
				rg.RankOffset = (offset += rg.Skaters);
			}
		}
	}

	private void AssignGroupLetters()
	{
		foreach (var g in Groups.GroupBy(x => x.Type))
		{
			int i = 64; // ASCII 65 = 'A'
			foreach (var rg in g)
			{
				// Letters restart at 'A' for each round type and follow the listed order.
				rg.Group = (char)(++i);
			}
		}
	}

	private void AssertRoundsInOrder()
	{
		// OrderBy is stable, so groups of the same type keep their order, and the check fails only
		// when a later round type is listed before an earlier one.
		var ordered = Groups.OrderBy(x => (int)x.Type).ToList();
		if (!Groups.SequenceEqual(ordered))
			throw new Exception("Rounds must be specified from earliest to latest");
	}

	/// <summary>
	/// Returns the progression race group for the specified round and group
	/// </summary>
	/// <param name="round">The round type</param>
	/// <param name="group">The round group letter</param>
	/// <returns>The round, or null if not found</returns>
	public RoundConfiguration this[Round round, char group]
	{
		get { return Groups.FirstOrDefault(x => x.Type == round && x.Group == group); }
	}

	public void Validate()
	{
		ProgressionDistance progression = new ProgressionDistance();
		progression.GenerateRounds(this);

		if (!progression.IsConfigurationValid)
			throw new Exception(progression.ValidationError);
	}

	public RaceConfiguration Clone(QualificationTable table)
	{
		return new RaceConfiguration(table)
		{
			Groups = Groups.Select(x => x.Clone()).ToList()
		};
	}

	#region ISerializable

	void ISerializable.SerializeTo(JsonSerializer json)
	{
		json.Write("QualificationTable", QualificationTable);
		json.Write("Groups", Groups);
	}

	void ISerializable.Deserialize(JsonDeserializer json)
	{
		this.QualificationTable = json.Read<QualificationTable>("QualificationTable");
		Groups = json.Read<List<RoundConfiguration>>("Groups");
	}

	#endregion ISerializable

	public override string ToString()
	{
		return $"{Skaters} Skaters";
	}
}
