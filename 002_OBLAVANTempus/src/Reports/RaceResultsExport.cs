/*
 * Builds a results export for a competition with two row sets: one row per race result and one
 * final row per skater for each raced progression distance. Generate ranks every progression round
 * first, then orders races by number and flattens their results into RaceResult rows. It also
 * collects DistanceResult rows from each progression format's divisions. The finished export is
 * passed to a CSV view model for output, and Load reads a stored export back from a file.
 */
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Reports.Csv;
using File = Spin.Pillars.FileSystem.File;

namespace OBLAVAN.Tempus.Reports
{
	public class RaceResultsExport : Report, ICsvReport
	{
		public static RaceResultsExport Load(File file)
			=> Load<RaceResultsExport>(file);

		public List<RaceResult> Races { get; set; }
		public List<DistanceResult> Distances { get; set; }

		public override string Name => "Race Results Export";
		public override ReportType Type => ReportType.AllResults;
		public override string FileName { get; set; } = "All Results";

		public static RaceResultsExport Generate(Competition competition)
		{
			// RankSkaters runs on every progression round before any row is built, so the Ranking
			// values read in CreateResult are taken after this step.
			foreach (var round in competition.Events.OfType<ProgressionRound>())
				round.RankSkaters();
			return new RaceResultsExport(
				competition.Races.OrderBy(x => x.Number).SelectMany(x => x.Results).Select(CreateResult),
				competition.Formats
					.OfType<ProgressionFormat>()
					.SelectMany(x => x.Divisions.SelectMany(y => y.Distances))
					.Where(x => x.IsRaced)
					.SelectMany(CreateResults));
		}

		private RaceResultsExport() { }

		public CsvReportViewModel GenerateCsvViewModel() => new CsvRaceResultsExport(this);

		private RaceResultsExport(IEnumerable<RaceResult> races, IEnumerable<DistanceResult> distances)
		{
			Races = races.ToList();
			Distances = distances.ToList();
		}

		public record RaceResult(
			int EventNumber,
			int Distance,
			string Division,
			string Round,
			char? Group,
			string SkaterName,
			int? FinishPlace,
			int? Rank,
			int SkaterNumber,
			string Tags,
			TimeSpan? Time,
			string Status,
			string Club);

		public record DistanceResult(
			int EventNumber,
			int Distance,
			string Division,
			string Round,
			char? Group,
			string SkaterName,
			int? FinishPlace,
			int? Rank,
			int SkaterNumber,
			string Tags,
			TimeSpan? Time,
			decimal? Points,
			string Status,
			string Club);

		private static RaceResult CreateResult(Tempus.RaceResult result)
		{
			var eventNumber = result.Race.Number;
			// Expects each race's event to be a ProgressionRound; if it is not, the as-cast gives
			// null and the member access throws.
			var distance = (result.Race.Event as ProgressionRound)!.Distance.Meters;
			var division = (result.Race.Event as ProgressionRound)!.Distance.Division.Division.Name;
			var round = (result.Race.Event as ProgressionRound)!.Type.ToFormattedString();
			// Group stays null when the race is not a ProgressionRace.
			var group = (result.Race as ProgressionRace)?.Group.Letter;
			var skaterName = result.Skater.DisplayName;
			var finishPlace = result.FinishPlace;
			var rank = result.Ranking;
			var skaterNumber = result.Skater.Number!.Value;
			var tags = result.Skater.Tags.Join(',');
			var time = result.OfficialTime;
			// Sanctions take precedence, shown as their code abbreviations. Without sanctions, a
			// direct or extra qualifier gets "Q". A skater advanced by an official gets "ADV", or
			// "ADV-B" when the advanced group is B. Otherwise the status is null.
			var status = result.Sanctions.Any()
				? result.Sanctions.Select(x => x.Code.Abbreviation).Join(", ", ", ")
				: result.IsDirectQualifier || result.IsExtraQualifier
					? "Q"
					: result.IsAdvancedByOfficial
						? result.AdvancedToGroup is not null
							? $"ADV-{result.AdvancedToGroup}"
							: "ADV"
						: null;
			var club = result.Skater.Club?.Name;
			return new RaceResult(eventNumber, distance, division, round, group, skaterName, finishPlace, rank, skaterNumber, tags, time, status, club);
		}

		/// <summary>
		/// Only skaters with at least one result in the distance get a row. That row uses the
		/// skater's last result in AllResults order.
		/// </summary>
		private static IEnumerable<DistanceResult> CreateResults(ProgressionDistance distance)
			=> distance.Skaters
				.Where(x => distance.AllResults.Any(y => y.Skater == x))
				.Select(x => CreateResult(distance, x, distance.AllResults.Last(y => x == y.Skater)));

		private static DistanceResult CreateResult(ProgressionDistance distance, Skater skater, Tempus.RaceResult lastResult)
		{
			// Takes the highest round number in the distance, so rounds numbered 3, 7 and 12 give
			// 12.
			var eventNumber = distance.Rounds.Max(x => x.Number);
			var distanceMeters = distance.Meters;
			var division = distance.Division.Division.Name;
			var round = (lastResult.Race as ProgressionRace)?.Round.Type.ToFormattedString();
			var finishPlace = lastResult.FinishPlace;
			var skaterName = skater.DisplayName;
			var group = (lastResult.Race as ProgressionRace)?.Group.Letter;
			// Rank comes from the distance-wide ranking, not from the last race's own Ranking.
			var rank = distance.RankingBySkater[skater].Rank;
			var skaterNumber = skater.Number!.Value;
			var tags = skater.Tags.Join(',');
			var time = lastResult.OfficialTime;
			var points = distance.GetPoints(skater);
			// A fixed status marks these rows as distance totals rather than single races.
			var status = "Final Results";
			var club = skater.Club?.Name;
			return new DistanceResult(eventNumber, distanceMeters, division, round, group, skaterName, finishPlace, rank, skaterNumber, tags, time, points, status, club);
		}
	}
}
