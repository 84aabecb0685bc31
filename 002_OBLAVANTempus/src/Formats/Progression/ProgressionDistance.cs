/*
 * Models one distance of a progression division: its rounds, built from a qualification table
 * entry chosen by skater count, and skater rankings computed from race results. GenerateRounds and
 * ReconfigureRounds create one ProgressionRound per round type, then MatchRounds relinks groups
 * between consecutive rounds. RankSkaters refreshes ComputedRanking, copies it into Ranking unless
 * the ranking is overridden, awards points and can rerank the division. Every path that replaces
 * Ranking also rebuilds RankingBySkater, so the two stay in step. Serialization stores only
 * override values of the inherited settings, and ComputedRanking is empty after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Formats.Progression.Tables;
using OBLAVAN.Tempus.IO;
using OBLAVAN.Tempus.Metrics;
using OBLAVAN.Tempus.Reports;

namespace OBLAVAN.Tempus.Formats.Progression;

public class ProgressionDistance: ISerializable, IInheritable<Rules>, IInheritable<QualificationTable>, IRanked
{
    /// <summary>
    /// Turning the override on replaces Ranking with clones of the computed entries, so later
    /// manual edits leave ComputedRanking untouched; turning it off keeps Ranking as it is until
    /// Reset or a rerank.
    /// </summary>
    bool IRanked.IsOverridden
    {
        get => IsRankingOverridden;
        set
        {
            // Returning early on an unchanged value stops a repeated "true" from re-cloning and
            // wiping manual edits.
            if (value == IsRankingOverridden)
            {
                return;
            }

            if (value)
            {
                Ranking.Clear();
                Ranking.AddRange(ComputedRanking.Select(x => x.Clone()));
                RankingBySkater = Ranking.ToDictionary(x => x.Skater);
            }

            IsRankingOverridden = value;
        }
    }

    List<ComputedSkaterRank> IRanked.Ranking => Ranking;
    List<ComputedSkaterRank> IRanked.ComputedRanking => ComputedRanking;
    InheritedValue<Rules> IInheritable<Rules>.Value => Rules;
    InheritedValue<QualificationTable> IInheritable<QualificationTable>.Value => QualificationTable;

    public ProgressionDivision Division
    {
        get;
        private set;
    }

    public int Meters
    {
        get;
        set;
    }

    /// <summary>
    /// Both flags depend only on the resolved qualification table's name prefix.
    /// </summary>
    public bool IsSuperFinal => QualificationTable.Value.Name.StartsWith("Super Final");

    public bool IsElimination => QualificationTable.Value.Name.StartsWith("Elimination");

    public InheritedValue<Rules> Rules
    {
        get;
        private set;
    }

    public InheritedValue<QualificationTable> QualificationTable
    {
        get;
        private set;
    }

    public ProgressionRound.List Rounds
    {
        get;
        private set;
    } = new ();

    /// <summary>
    /// Example: possessive name "Men's", 500 meters, second non-super-final 500 gives "Men's 500
    /// (#2)"; the first gives "Men's 500".
    /// </summary>
    public string Name => IsSuperFinal ? $"{Division.Division.PossessiveName} {Meters} Super Final" : Iteration != 1 ? $"{Division.Division.PossessiveName} {Meters} (#{Iteration})" : $"{Division.Division.PossessiveName} {Meters}";

    /// <summary>
    /// One-based position among the division's distances of the same length that are not super
    /// finals.
    /// </summary>
    public int Iteration => Division.Distances.Where(x => (x.Meters == Meters) && !x.IsSuperFinal).IndexOf(this) + 1;

    public IEnumerable<RaceResult> AllResults => Rounds.SelectMany(x => x.Results);

    public IEnumerable<RaceResult> FinalResults => Rounds.Where(x => x.Type == Round.Final).SelectMany(x => x.Groups.SelectMany(a => a.Results));

    public List<ComputedSkaterRank> Ranking
    {
        get;
        private set;
    } = new();

    public List<ComputedSkaterRank> ComputedRanking
    {
        get;
        private set;
    } = new();

    public Dictionary<Skater, ComputedSkaterRank> RankingBySkater { get; set; } = new();

    public bool IsRaced => Rounds.All(x => x.IsRaced);

    public IEnumerable<ProgressionGroup> Groups => Rounds.SelectMany(x => x.Groups);

    public IEnumerable<Skater> Skaters => Rounds.SelectMany(x => x.Skaters).Distinct();

    /// <summary>
    /// First throws InvalidOperationException once every round is raced.
    /// </summary>
    public ProgressionRound NextRound => Rounds.First(x => !x.IsRaced);

    public string ValidationError
    {
        get;
        set;
    }

    public bool IsConfigurationValid => ValidationError == null;

    public bool IsRankingOverridden { get; set; }

    /// <summary>
    /// Returns the first round of that type, or null if none exists.
    /// </summary>
    public ProgressionRound this[Round round] => Rounds.FirstOrDefault(x => x.Type == round);

    internal ProgressionDistance()
    {
    }

    public ProgressionDistance(ProgressionDivision division, int distance)
    {
        if (division == null)
        {
            throw new ArgumentNullException(nameof(division));
        }

        if (distance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(distance), "distance cannot be less than or equal to zero.");
        }

        Division = division;
        Meters = distance;
        QualificationTable = new InheritedValue<QualificationTable>(Division);
        Rules = new InheritedValue<Rules>(Division);
    }

    public void GenerateRounds(RaceConfiguration config = null)
    {
        // An explicit configuration makes the qualification table unnecessary; without one, the
        // table is required.
        if (config == null && QualificationTable?.Value == null)
        {
            throw new InvalidOperationException("No Qualification table has been configured for this distance.");
        }

        if (Division != null && !Division.Division.Skaters.Any())
        {
            throw new InvalidOperationException("There are no skaters in " + Division.Division.Name);
        }

        // The table is indexed by the division's skater count, e.g. 14 skaters selects the entry
        // for 14.
        config ??= QualificationTable.Value[Division.Division.Skaters.Count()];

        // One round per distinct group type, in the order the types first appear in the
        // configuration.
        Rounds.AddRange((from x in config.Groups
                         select x.Type).Distinct().Select(x => new ProgressionRound(this, x, config)));

        MatchRounds();
    }

    public bool ReconfigureRounds()
    {
        // Numbers are captured before unraced rounds are removed, so regenerated rounds keep their
        // numbering; ToDictionary requires one round per type.
        var numberingMap = Rounds.ToDictionary(x => x.Type, x => x.Number);
        var nextRound = NextRound;

        // If the next round is already valid for its eligible skaters, nothing changes and false
        // is returned.
        if (nextRound.HasValidConfiguration)
        {
            return false;
        }

        // Unlike GenerateRounds, the configuration is chosen by the number of skaters eligible for
        // the next round, not by the division total.
        var config = QualificationTable.Value[nextRound.EligibleSkaters.Count()];

        Rounds.Remove(x => !x.IsRaced);

        // Only types at or after the next round's type are added, so raced rounds are kept and not
        // duplicated.
        Rounds.AddRange((from x in config.Groups
                         select x.Type).Where(x => x >= nextRound.Type).Distinct().Select(x => new ProgressionRound(this, x, config)));

        // Within each type, rounds are numbered consecutively from the saved number, and each
        // round renumbers its own contents.
        foreach (var group in Rounds.GroupBy(x => x.Type))
        {
            var number = numberingMap[group.Key];
            foreach (var round in group)
            {
                round.Number = number++;
                round.Renumber();
            }
        }

        MatchRounds();

        return true;
    }

    public void SeedFirstRound()
    {
        if (Rounds.Count == 0)
        {
            throw new InvalidOperationException("There are no rounds");
        }

        Rounds.First().Seed();
    }

    /// <summary>
    /// Copies only the distance and its override values, so non-overridden settings still inherit
    /// from the division; rounds and rankings are not copied.
    /// </summary>
    public ProgressionDistance CloneConfiguration() => new (Division, Meters)
    {
        QualificationTable =
        {
            OverrideValue = QualificationTable.OverrideValue
        },

        Rules =
        {
            OverrideValue = Rules.OverrideValue
        }
    };

    /// <summary>
    /// Two iterations of the same length in the same division count as the same unless exactly one
    /// is a super final.
    /// </summary>
    public bool IsSame(ProgressionDistance distance) => Division.IsSame(distance.Division) && (Meters == distance.Meters) && (IsSuperFinal == distance.IsSuperFinal);

    public void MatchRounds()
    {
        if (!Rounds.Any())
        {
            return;
        }

        // All links are cleared first, then every group gets an empty Next list, before each
        // non-last round relinks to its successor.
        foreach (var group in Groups)
        {
            group.Next = null;
            group.Previous = null;
        }

        foreach (var group in Groups)
        {
            group.Next = new List<ProgressionGroup>();
        }

        foreach (var round in Rounds.Where(x => !x.IsLast))
        {
            round.MatchRounds();
        }
    }

    public void RankSkaters(bool updateDivision = true)
    {
        ComputedRanking.Clear();

        if (!AllResults.Any())
        {
            return;
        }

        // Final placements are used only once every round is raced; finalists are ranked by
        // FinalsRanking metrics, everyone else by DistanceClassification.
        var skatersInFinals = (IsRaced ? Rounds.First(x => x.Type == Round.Final).Results.Select(x => x.Skater).Distinct() : Enumerable.Empty<Skater>()).ToHashSet();

        var metrics = Skaters.Select(x => (x, skatersInFinals.Contains(x) ? Rules.Value.FinalsRanking : Rules.Value.DistanceClassification)).ToDictionary(x => x.Item1, x => x.Item2.AsEnumerable());

        ComputedRanking.AddRange(ComputedSkaterRank.Compute(metrics, new SelectorContext(this)));

        // A skater with a DNS sanction in the first round keeps a rank entry, but it is marked
        // virtual and receives no points.
        foreach (var rank in
                 from rank in ComputedRanking
                 let nonStarter = Rounds.First().Results.Any(x => (x.Skater == rank.Skater) && x.Sanctions.Any(y => y.Code.Abbreviation == "DNS"))
                 where nonStarter
                 select rank)
        {
            rank.IsVirtual = true;
        }

        // With an override, only ComputedRanking is refreshed and the manual Ranking is kept.
        if (!IsRankingOverridden)
        {
            ((IRanked)this).Reset();
        }

        AwardPoints();

        if (updateDivision)
        {
            Division.RankSkaters(Meters);
        }
    }

    public void AwardPoints()
    {
        var schedule = Rules.Value.PointSchedule;

        if (schedule == null)
        {
            return;
        }

        foreach (var skater in Skaters)
        {
            // Sorting descending and taking Last selects the skater's result from the lowest Round
            // value.
            var result = AllResults.Where(x => x.Skater == skater).OrderByDescending(x => (x.Race as ProgressionRace).Round.Type).Last();
            var sanctionCode = result.Sanctions.Select(x => x.Code).FirstOrDefault();

            // Skips skaters without a rank, or whose first sanction code forbids points or
            // ranking; a skater with no sanction passes.
            if (!RankingBySkater.TryGetValue(result.Skater, out var rank) || (!sanctionCode?.CanAwardPoints ?? false) || (!sanctionCode?.CanRank ?? false))
            {
                continue;
            }

            if (rank.Rank != null && !rank.IsVirtual)
            {
                // The schedule is indexed by rank, e.g. rank 3 receives schedule[3].
                rank.Points = schedule[rank.Rank.Value];
            }
        }
    }

    public decimal? GetPoints(Skater skater)
    {
        // Null both for unranked skaters and for ranked skaters without awarded points.
        return RankingBySkater.TryGetValue(skater, out var rank) ? rank.Points : null;
    }

    public override string ToString() => Name;

    void IRanked.Recalculate()
    {
        // The division is ranked inside RankSkaters and again in PostProcessChanges.
        RankSkaters(true);
        ((IRanked)this).PostProcessChanges();
    }

    void IRanked.PostProcessChanges()
    {
        Division.RankSkaters(Meters);
        // Rebuilt after Ranking edits so GetPoints and AwardPoints see the current entries.
        RankingBySkater = Ranking.ToDictionary(x => x.Skater);
    }

    Report IRanked.GenerateClassificationReport() => DistanceClassificationReport.Generate(this);

    void IRanked.Reset()
    {
        Ranking.Clear();
        // Unlike enabling the override, Reset shares the computed entries instead of cloning them.
        Ranking.AddRange(ComputedRanking);
        RankingBySkater = Ranking.ToDictionary(x => x.Skater);
    }

    void ISerializable.SerializeTo(JsonSerializer json)
    {
        json.Write(nameof(Division), Division);
        json.Write(nameof(Meters), Meters);
        // Only overrides are written; null means the value inherits from the division.
        json.Write(nameof(QualificationTable), QualificationTable.OverrideValue);
        json.Write(nameof(Rules), Rules.OverrideValue);
        json.Write(nameof(Rounds), Rounds);
        json.Write(nameof(Ranking), Ranking);
        json.Write(nameof(IsRankingOverridden), IsRankingOverridden);
    }

    void ISerializable.Deserialize(JsonDeserializer json)
    {
        Division = json.Read<ProgressionDivision>(nameof(Division));
        Meters = json.Read<int>(nameof(Meters));
        QualificationTable = new InheritedValue<QualificationTable>(Division, json.Read<QualificationTable>(nameof(QualificationTable)));
        Rules = new InheritedValue<Rules>(Division, json.Read<Rules>(nameof(Rules)));
        Rounds = new ProgressionRound.List(json.Read<List<ProgressionRound>>(nameof(Rounds)));
        // A missing ranking becomes an empty list, so the dictionary can still be built.
        Ranking = json.Read<List<ComputedSkaterRank>>(nameof(Ranking)) ?? new List<ComputedSkaterRank>();
        RankingBySkater = Ranking.ToDictionary(x => x.Skater);
        // Computed ranking is not stored; it stays empty until RankSkaters runs.
        ComputedRanking = new List<ComputedSkaterRank>();
        IsRankingOverridden = json.Read<bool>(nameof(IsRankingOverridden));

        // Group Next and Previous links are rebuilt here after the rounds are read.
        MatchRounds();
    }
}
