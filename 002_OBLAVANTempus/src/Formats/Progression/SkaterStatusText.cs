namespace OBLAVAN.Tempus.Formats.Progression;

public class SkaterStatusText
{
	/// <summary>
	/// True if we'd like to advance this skater, even though they don't meet the criteria.
	/// </summary>
	public bool IsAdvancedByOfficial { get; set; }

	/// <summary>
	/// Optional specification for which group an official advanced a skater even though
	/// they didn't meet the criteria
	/// </summary>
	public char? AdvancedToGroup { get; set; }

	/// <summary>
	/// True if we've ensured this skater made it to the qualification double-elim
	/// advancement standards.
	/// </summary>
	public bool IsDirectQualifier { get; set; }

	/// <summary>
	/// True if the skater has already been awarded an extra qualification slot
	/// </summary>
	public bool IsExtraQualifier { get; set; }

	/// <summary>
	/// The sanction letter code, if this skater has an outstanding sanction.
	/// </summary>
	public SanctionCode Sanction { get; set; }

	/// <summary>
	/// Only the first sanction on the result is carried over; any others are lost when Apply runs.
	/// </summary>
	public SkaterStatusText(RaceResult result)
	{
		this.IsAdvancedByOfficial = result.IsAdvancedByOfficial;
		this.AdvancedToGroup = result.AdvancedToGroup;
		this.IsDirectQualifier = result.IsDirectQualifier;
		this.IsExtraQualifier = result.IsExtraQualifier;
		this.Sanction = result.Sanctions.FirstOrDefault()?.Code;
	}

	public SkaterStatusText(string code, SanctionCodes sanctions)
	{
		if (String.IsNullOrWhiteSpace(code))
			throw new ArgumentNullException("code");
		if (sanctions == null)
			throw new ArgumentNullException("sanctions");

		// Codes are matched exactly and in this order, so "ADV-B" sets the group while "ADV-BC"
		// falls through to the sanction lookup.
		if (code == "ADV")
		{
			this.IsAdvancedByOfficial = true;
			return;
		}

		if (code.StartsWith("ADV-") && code.Length == 5)
		{
			this.IsAdvancedByOfficial = true;
			this.AdvancedToGroup = code[4];
			return;
		}

		if (code == "Q")
		{
			this.IsDirectQualifier = true;
			return;
		}

		if (code == "Q+")
		{
			this.IsExtraQualifier = true;
			return;
		}

		// An unknown code leaves every flag false and Sanction null, which ToString writes back as
		// a single space.
		this.Sanction = sanctions.FirstOrDefault(x => x.Abbreviation == code);
	}

	/// <summary>
	/// Overwrites every status field on the result and replaces all its sanctions with at most one.
	/// </summary>
	public void Apply(RaceResult result)
	{
		result.IsAdvancedByOfficial = IsAdvancedByOfficial;
		result.AdvancedToGroup = AdvancedToGroup;
		result.IsDirectQualifier = IsDirectQualifier;
		result.IsExtraQualifier = IsExtraQualifier;
		result.Sanctions.Clear();
		if (Sanction != null)
			result.Sanctions.Add(new Sanction(Sanction));
	}

	/// <summary>
	/// Official advancement takes precedence; among the rest, Q wins over Q+, and Q+ over a
	/// sanction.
	/// </summary>
	public override string ToString()
	{
		if (!IsAdvancedByOfficial)
		{
			if (IsDirectQualifier)
				return "Q";
			if (IsExtraQualifier)
				return "Q+";
			if (Sanction != null)
				return Sanction.Abbreviation;
			return " ";
		}

		if (!AdvancedToGroup.HasValue)
			return "ADV";
		return $"ADV-{AdvancedToGroup}";
	}
}
