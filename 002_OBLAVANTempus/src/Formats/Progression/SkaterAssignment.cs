/*
 * Ties a skater to a progression race and a finishing position, and keeps the heat of the first
 * race it was given so that later moves to other races do not lose it.
 */
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression;

public class SkaterAssignment : ISerializable
{
	private ProgressionRace _race;

	public Skater Skater { get; private set; }

	public ProgressionRace Race
	{
		get { return _race; }
		set
		{
			_race = value;
			// OriginalHeat is set once, from the first assigned race whose heat is non-zero;
			// reassigning Race after that leaves it unchanged.
			if (OriginalHeat == 0)
				OriginalHeat = _race.Heat;
		}
	}

	public int Position { get; set; }

	public int OriginalHeat { get; private set; }

	private SkaterAssignment(Skater skater)
	{
		Skater = skater;
	}

	public SkaterAssignment(Skater skater, ProgressionRace race)
		: this(skater)
	{
		Race = race;
	}

	public override string ToString()
	{
		return $"#{Skater.Number}: {Position}";
	}

	#region ISerializable

	void ISerializable.SerializeTo(JsonSerializer json)
	{
		json.Write("Skater", Skater);
		json.Write("Race", Race);
		json.Write("Position", Position);
		json.Write("OriginalHeat", OriginalHeat);
	}

	void ISerializable.Deserialize(JsonDeserializer json)
	{
		Skater = json.Read<Skater>("Skater");
		_race = json.Read<ProgressionRace>("Race");
		Position = json.Read<int>("Position");
		OriginalHeat = json.Read<int>("OriginalHeat");
	}

	#endregion ISerializable
}
