/*
 * Builds a seed report for one progression round, with each skater's seeding factors, heat, group
 * and previous-round status. Generate runs GenerateRows, sorts its rows by group then rank, and
 * the private constructor turns them into lists. Load reads a saved report through Report, and the
 * CSV and fixed-width members wrap it in view models.
 */
using System.IO.Compression;
using System.Xml.Serialization;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports.Csv;
using OBLAVAN.Tempus.Reports.FixedWidth;

namespace OBLAVAN.Tempus.Reports;

public class SeedAnalysisReport : Report, ICsvReport, IFixedWidthReport
{
	public static SeedAnalysisReport Load(File file) =>
		Report.Load<SeedAnalysisReport>(file);

	/// <summary>
	/// Nullable chars sort null first, so skaters with no group and all exclusions come before
	/// group A.
	/// </summary>
	public static SeedAnalysisReport Generate(ProgressionRound round) =>
		new
		(
			round.Name,
			round.Settings.Seeding.Select(x => new SelectorAbbreviation(x)),
			GenerateRows(round)
			.OrderBy(x => x.Group)
			.ThenBy(x => x.Rank),
			$"Event #{round.Number} Seed Report - {round}"
		);

	private static IEnumerable<Seeding> GenerateRows(ProgressionRound round)
	{
		// ToDictionary throws if a skater is assigned in more than one race, so each skater may
		// appear at most once.
		var assignments =
			round.Races
			.SelectMany(x => x.SkaterAssignments)
			.ToDictionary(x => x.Skater);

		var ranked = round.Distance.Division.Division.Skaters
			.Where(x => !x.IsScratched)
			.OrderBy(x => round.PlacementSeeds[x]);

		// The counter runs across both loops, so excluded skaters rank after every seeded skater.
		var i = 0;
		foreach(var skater in ranked) {
			var previousGroup = round.FindPreviousGroup(skater);
			// Unassigned skaters get null here, leaving their heat and group columns empty.
			var assignment = assignments.GetValueOrDefault(skater);
			yield return new Seeding
			(
				Number: skater.Number,
				Name: skater.DisplayName,
				Factors: round.PlacementSeeds[skater].Factors.Select(x => x.Text).ToArray(),
				OriginalHeat: assignment?.OriginalHeat,
				Heat: assignment?.Race?.Heat,
				Group: assignment?.Race?.Group?.Letter,
				PreviousGroup: previousGroup?.ShorthandName,
				PreviousStatus: previousGroup?.Results.First(x => x.Skater == skater).StatusText,
				Rank: i++
			);
		}

		// EXCLUDED SKATERS
		var emptyFactors = new string[round.Settings.Seeding.Count];
		// The empty factors array has one null slot per selector, keeping factor columns aligned
		// with seeded rows.
		if(!round.Distance.IsElimination)
			foreach(var exclusion in round.Exclusions)
				yield return new Seeding
				(
					Number: exclusion.Skater.Number,
					Name: exclusion.Skater.DisplayName,
					Factors: emptyFactors,
					OriginalHeat: null,
					Heat: null,
					Group: null,
					PreviousGroup: exclusion.Sanction != null ? ((ProgressionRace)exclusion.Sanction.Race).Group.ShorthandName : null,
					PreviousStatus: exclusion.ToString(),
					Rank: i++
				);
	}

	public override string Name => "Seed Report";
	public string? RoundName { get; set; }
	public List<SelectorAbbreviation> Selectors { get; set; } = null!;
	public List<Seeding> Seeds { get; set; } = null!;
	public override string? FileName { get; set; }
	public override ReportType Type => ReportType.SeedAnalysis;
	public override bool IsInternalUse => true;

	public SeedAnalysisReport() { }
	private SeedAnalysisReport
	(
		string roundName,
		IEnumerable<SelectorAbbreviation> seedSources,
		IEnumerable<Seeding> seeds,
		string? fileName
	)
	{
		RoundName = roundName;
		Selectors = seedSources.ToList();
		// GenerateRows is a lazy iterator, so it is enumerated once here.
		Seeds = seeds.ToList();
		FileName = fileName;
	}

	public CsvReportViewModel GenerateCsvViewModel() =>
		new CsvSeedReport(this);

	/// <summary>
	/// Same method name as the CSV method, made distinct by the explicit interface.
	/// </summary>
	FixedWidthReportViewModel IFixedWidthReport.GenerateCsvViewModel() =>
		new FixedWidthSeedReport(this);

	string IFixedWidthReport.Render(bool includeHeaders) =>
		new FixedWidthSeedReport(this) { IncludeHeader = includeHeaders }.Generate();

	void IFixedWidthReport.Render(File file) =>
		file.Write(new FixedWidthSeedReport(this).Generate());

	public record Seeding(int? Number, string? Name, string?[]? Factors, int? OriginalHeat, int? Heat, char? Group, string? PreviousGroup, string? PreviousStatus, int Rank);
}
