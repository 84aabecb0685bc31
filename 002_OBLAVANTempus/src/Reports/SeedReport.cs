/*
 * Builds the seed report for one progression round; Load reads a saved one. Generate picks a seed
 * type from the round's seeding settings. It then makes one row per unscratched skater in
 * placement-seed order, plus rows for excluded skaters, and sorts all rows by group, original heat
 * and lane.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Reports;

public class SeedReport : Report
{
	public override string Name => "Seed Report";
	public string RoundName { get; set; }
	public List<SelectorAbbreviation> Selectors { get; set; }
	public List<Seeding> Seeds { get; set; }
	public bool IsFirstRound { get; set; }
	public SeedType SeededBy { get; set; }

	public static SeedReport Load(Spin.Pillars.FileSystem.File file)
		=> Load<SeedReport>(file);

	public static SeedReport Generate(ProgressionRound round)
		=> new(
			round.Name,
			round.Settings.Seeding.Select(x => new SelectorAbbreviation(x)),
			GenerateRows(round)
				.OrderBy(x => x.Group ?? 'Z')
				.ThenBy(x => x.OriginalHeat ?? 99)
				.ThenBy(x => x.Lane ?? 99),
			$"Event #{round.Number} Seed Report - {round}",
			round.IsFirstInDistance,
			GetSeedType(round));

	private static IEnumerable<Seeding> GenerateRows(ProgressionRound round)
	{
		// ToDictionary throws if a skater has assignments in two races, so each skater must appear
		// at most once in the round.
		var assignments = round.Races.SelectMany(x => x.SkaterAssignments).ToDictionary(x => x.Skater);
		var seedType = GetSeedType(round);

		var skaters = round.Distance.Division.Division.Skaters
			.Where(x => !x.IsScratched)
			.OrderBy(x => round.PlacementSeeds[x]);

		foreach (var skater in skaters)
		{
			var prevGroup = round.FindPreviousGroup(skater);
			var assignment = assignments.GetValueOrDefault(skater);
			// For Time, the SeedTime selector's index picks the matching factor, so factors must
			// follow the seeding selectors' order. A null rank gives null seed text.
			var seedString = seedType switch
			{
				SeedType.Time => round.PlacementSeeds[skater].Factors[round.Settings.Seeding.FindIndex(x => x.Metric == MetricType.SeedTime)].Text,
				SeedType.OverallRank => round.Distance.Division.OverallRankingBySkater[skater].Rank?.ToString(),
				SeedType.PreviousDistanceRank => PreviousDistance(round.Distance).RankingBySkater[skater].Rank?.ToString(),
				SeedType.DistanceRank => round.Distance.RankingBySkater[skater].Rank?.ToString(),
				_ => round.PlacementSeeds[skater].Factors.First().Text
			};

			yield return new(
				skater.Number,
				skater.DisplayName,
				assignment?.Race?.Heat,
				assignment?.OriginalHeat,
				assignment?.Race?.Group?.Letter,
				prevGroup?.ShorthandName,
				prevGroup?.Results.First(x => x.Skater == skater).StatusText,
				prevGroup?.Results.First(x => x.Skater == skater).OfficialTime,
				seedString,
				assignment?.Position
			);
		}

		// Elimination distances get no exclusion rows.
		if (round.Distance.IsElimination)
			yield break;

		foreach (var exclusion in round.Exclusions)
		{
			yield return new(
				exclusion.Skater.Number,
				exclusion.Skater.DisplayName,
				Heat: null,
				OriginalHeat: null,
				Group: null,
				PreviousGroup: exclusion.Sanction != null ? ((ProgressionRace)exclusion.Sanction.Race).Group.ShorthandName : null,
				PreviousStatus: exclusion.ToString(),
				PreviousTime: null,
				Seed: null,
				Lane: null
			);
		}
	}

	private static ProgressionDistance PreviousDistance(ProgressionDistance distance)
		=> distance.Division.Distances.Single(x => x.Meters == distance.Meters && x.Iteration == distance.Iteration - 1);

	private static SeedType GetSeedType(ProgressionRound round)
	{
		// The order of these checks sets priority. SeedTime beats OverallRank when both are
		// selected, and a Previous DistanceRank is tested before plain DistanceRank so it isn't
		// shadowed.
		if (round.Settings.Seeding.Any(x => x.Metric == MetricType.SeedTime))
			return SeedType.Time;

		if (round.Settings.Seeding.Any(x => x.Metric == MetricType.OverallRank))
			return SeedType.OverallRank;

		if (round.Settings.Seeding.Any(x => x.Metric == MetricType.DistanceRank && x.Aggregate == MetricAggregate.Previous))
			return SeedType.PreviousDistanceRank;

		if (round.Settings.Seeding.Any(x => x.Metric == MetricType.DistanceRank))
			return SeedType.DistanceRank;

		return SeedType.Other;
	}

	public SeedReport()
	{ }

	private SeedReport(string roundName, IEnumerable<SelectorAbbreviation> seedSources, IEnumerable<Seeding> seeds, string fileName, bool isFirstRound, SeedType seededBy)
	{
		RoundName = roundName;
		// ToList runs the lazy row iterator and its sort once, here, storing fixed lists on the
		// report.
		Selectors = seedSources.ToList();
		Seeds = seeds.ToList();
		FileName = fileName;
		IsFirstRound = isFirstRound;
		SeededBy = seededBy;
	}

	public override string FileName { get; set; }
	public override ReportType Type => ReportType.Seed;
	public override bool IsInternalUse => true;

	public enum SeedType
	{
		Other,
		Time,
		OverallRank,
		DistanceRank,
		PreviousDistanceRank
	}

	public record Seeding(int? Number, string Name, int? Heat, int? OriginalHeat, char? Group, string PreviousGroup, string PreviousStatus, TimeSpan? PreviousTime, string Seed, int? Lane);
}
