/*
 * Holds one skater's outcome in one race: recorded times, sanctions, finish place and
 * qualification flags. From these it works out the time to report and whether the skater may
 * place, qualify or progress. A result is built either from photo-finish data or directly from a
 * skater, a race and optionally a place and time. Photo-finish data has the skater looked up by
 * number and a status code mapped to an advancement flag and/or a sanction code from the round's
 * rules. PrimaryTime chooses the single time that RecordedTime and OfficialTime read, and
 * OfficialTime also checks sanctions and the competition's manual timing offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLAVAN.FinishLynx;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus
{
    public class RaceResult : ISerializable
    {
        public List<TimedResult> Times { get; private set; } = new List<TimedResult>();
        public List<Sanction> Sanctions { get; private set; } = new List<Sanction>();

        public Race Race { get; set; }
        public Skater Skater { get; set; }
        /// <summary>
        /// True when any one of the three qualification routes is set, so clearing a single flag
        /// does not stop advancement if another is still set.
        /// </summary>
        public bool IsAdvancing { get => IsDirectQualifier || IsExtraQualifier || IsAdvancedByOfficial; }
        public bool IsPenalized { get => Sanctions.Any(); }
        public int? FinishPlace { get; set; }
        public char? AdvancedToGroup { get; set; }
        public bool IsAdvancedByOfficial { get; set; }
        public bool IsDirectQualifier { get; set; }
        public bool IsExtraQualifier { get; set; }
        public bool IsSkipped { get; set; }
        /// <summary>
        /// Precedence is Direct, then Advanced, then Extra, then None; for example, a result with
        /// both IsDirectQualifier and IsExtraQualifier set reports Direct.
        /// </summary>
        public QualificationType QualificationType { get => IsDirectQualifier ? QualificationType.Direct : (IsAdvancedByOfficial ? QualificationType.Advanced : (IsExtraQualifier ? QualificationType.Extra : QualificationType.None)); }
        public int? Ranking { get; set; }

        /// <summary>
        /// Returns null when Times is empty, and also when a method is selected but no time was
        /// recorded with that method.
        /// </summary>
        public TimedResult PrimaryTime
        {
            get
            {
                // With no method selected, the time whose method has the highest underlying enum
                // value wins, whatever order the times were added in.
                if (SelectedTimingMethod is null)
                    return Times.OrderByDescending(x => (int)x.Method).FirstOrDefault();

                else
                    return Times.FirstOrDefault(x => x.Method == SelectedTimingMethod);
            }
        }

        /// <summary>
        /// Raw value of the primary time, with no sanction check and no manual offset; use
        /// OfficialTime for reporting.
        /// </summary>
        public TimeSpan? RecordedTime { get => PrimaryTime?.Time; }

        /// <summary>
        /// Shall be used for reporting results -- returns NULL if under a nocked time sanction.
        /// Manual timing (in OBLAVAN' implementation) is always hand-recorded, so we apply the Manual Timing Offset to it
        /// </summary>
        public TimeSpan? OfficialTime
        {
            get
            {
                // A single sanction whose code has CanKeepTime false hides the time even when one
                // was recorded; for example, 45.2 s plus such a sanction reports null.
                if (!Sanctions.Any(x => !x.Code.CanKeepTime)
                    && PrimaryTime != null)
                {
                    // The offset is read through Race, Event, Competition and Timing only for
                    // manual times, so that chain must be set whenever the primary time is manual.
                    return PrimaryTime.Method == TimingMethod.Manual
                        ? PrimaryTime.Time + Race.Event.Competition.Timing.ManualTiming.Offset
                        : PrimaryTime.Time;
                }
                else
                    return null;
            }
        }

        public TimingMethod? SelectedTimingMethod { get; set; }

        /// <summary>
        /// A result needs a finish place and must not already be advancing by any route to be
        /// considered for qualification.
        /// </summary>
        public bool CanQualify { get => FinishPlace != null && !IsAdvancing; }
        /// <summary>
        /// Skater must be set, because its scratched state is read here; any sanction whose code
        /// forbids progress also blocks this.
        /// </summary>
        public bool CanProgress { get => !Sanctions.Any(x => !x.Code.CanProgress) && !Skater.IsScratched; }
        /// <summary>
        /// With no sanctions at all this is true.
        /// </summary>
        public bool CanPlace { get => !Sanctions.Any(x => !x.Code.CanPlace); }
        public string StatusText { get => new SkaterStatusText(this).ToString(); }

        public RaceResult() { }

        /// <summary>
        /// Builds a result from photo-finish data, throwing if the data, the race or the matching
        /// skater is missing.
        /// </summary>
        public RaceResult(OBLAVAN.FinishLynx.RaceResult result, ProgressionRace race)
        {
            if (result == null)
                throw new ArgumentNullException("result");

            if (race == null)
                throw new ArgumentNullException("race");

            // The competition is reached through the race's group, round, distance, division and
            // event, so all of these must be set on the incoming race.
            Competition competition = race.Group.Round.Distance.Division.Event.Competition;

            Race = race;

            // Skaters are matched on their number equal to the result ID, taking the first match.
            Skater = competition.Skaters.FirstOrDefault(x => x.Number == result.ID);

            if (Skater == null)
                throw new Exception($"Received result data for Skater #{result.ID} does not exist");

            // A missing or zero finish time counts as no time, so Times stays empty and
            // PrimaryTime is null.
            if (result.FinishTime != null
                && result.FinishTime != TimeSpan.Zero)
            {
                // Photo-finish times are stored under FinishLynx, not Manual, so OfficialTime adds no
                // offset to them.
                Times.Add(new TimedResult(TimingMethod.FinishLynx, result.FinishTime.Value));
            }

            if (result.Status != null)
            {
                // The ADV check and the sanction lookup below both run, so a status that is ADV
                // and also a sanction abbreviation sets the flag and adds the sanction.
                if (string.Equals(result.Status, "ADV", StringComparison.InvariantCultureIgnoreCase))
                {
                    IsAdvancedByOfficial = true;
                }

                // Statuses matching no sanction abbreviation in the round's rules are ignored; the
                // comparison ignores case.
                SanctionCode sanction = race.Group.Round.Rules.Value.Sanctions.FirstOrDefault(
                    x => string.Equals(x.Abbreviation, result.Status, StringComparison.InvariantCultureIgnoreCase)
                );

                if (sanction != null)
                {
                    Sanctions.Add(new Sanction(sanction));
                }
            }
        }

        /// <summary>
        /// Resets every outcome field but keeps Skater and Race; the two lists are emptied in
        /// place, so any code holding a reference to them also sees them empty.
        /// </summary>
        public void Clear()
        {
            Times.Clear();
            Sanctions.Clear();

            FinishPlace = null;
            AdvancedToGroup = null;
            IsAdvancedByOfficial = false;
            IsDirectQualifier = false;
            IsExtraQualifier = false;
            IsSkipped = false;
            Ranking = null;
            SelectedTimingMethod = null;
        }

        public RaceResult(Skater skater, Race race) : this()
        {
            if (skater == null)
                throw new ArgumentNullException("skater");

            if (race == null)
                throw new ArgumentNullException("race");

            Skater = skater;
            Race = race;
        }

        public RaceResult(Skater skater, Race race, int place) : this(skater, race)
        {
            FinishPlace = place;
        }

        /// <summary>
        /// With no method selected, this single time becomes the primary time.
        /// </summary>
        public RaceResult(Skater skater, Race race, int place, TimeSpan time, TimingMethod timingMethod) : this(skater, race, place)
        {
            Times.Add(new TimedResult(timingMethod, time));
        }

        /// <summary>
        /// OfficialTime interpolates as empty text when a sanction hides the time or no time
        /// exists.
        /// </summary>
        public override string ToString() => $"#{Skater.Number} {OfficialTime} {StatusText}";

        /// <summary>
        /// Times are cloned item by item, but the new Sanctions list holds the same Sanction
        /// objects, and Skater and Race are shared with the original.
        /// </summary>
        public RaceResult Clone()
        {
            return new RaceResult(Skater, Race)
            {
                FinishPlace = FinishPlace,
                Times = Times.Select(x => x.Clone()).ToList(),
                Sanctions = Sanctions.ToList(),
                IsAdvancedByOfficial = IsAdvancedByOfficial,
                AdvancedToGroup = AdvancedToGroup,
                IsDirectQualifier = IsDirectQualifier,
                IsExtraQualifier = IsExtraQualifier,
                IsSkipped = IsSkipped,
                Ranking = Ranking,
                SelectedTimingMethod = SelectedTimingMethod
            };
        }

        /// <summary>
        /// Lists are compared in order with element Equals; Sanction does not override Equals, so
        /// sanctions only match when they are the same instances, as they are after Clone.
        /// </summary>
        public bool DeepEquals(RaceResult o)
        {
            if (o != null
                && o.Race == Race
                && o.Skater == Skater
                && o.Times.SequenceEqual(Times)
                && o.Sanctions.SequenceEqual(Sanctions)
                && (o.FinishPlace == FinishPlace)
                && (o.AdvancedToGroup == AdvancedToGroup)
                && o.IsAdvancedByOfficial == IsAdvancedByOfficial
                && o.IsDirectQualifier == IsDirectQualifier
                && o.IsExtraQualifier == IsExtraQualifier
                && o.IsSkipped == IsSkipped
                && (o.Ranking == Ranking)
                && (o.SelectedTimingMethod == SelectedTimingMethod))
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Field names written here must stay in step with those read in Deserialize.
        /// </summary>
        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Race", Race);
            json.Write("Skater", Skater);
            json.Write("Times", Times);
            json.Write("Sanctions", Sanctions);
            json.Write("FinishPlace", FinishPlace);
            json.Write("IsDirectQualifier", IsDirectQualifier);
            json.Write("IsExtraQualifier", IsExtraQualifier);
            json.Write("IsSkipped", IsSkipped);
            json.Write("IsAdvancedByOfficial", IsAdvancedByOfficial);
            json.Write("AdvancedToGroup", AdvancedToGroup);
            json.Write("SelectedTimingMethod", SelectedTimingMethod);
        }

        /// <summary>
        /// The lists are replaced by the deserialized ones rather than filled in place.
        /// </summary>
        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Race = json.Read<Race>("Race");
            Skater = json.Read<Skater>("Skater");
            Times = json.Read<List<TimedResult>>("Times");
            Sanctions = json.Read<List<Sanction>>("Sanctions");
            FinishPlace = json.Read<int?>("FinishPlace");
            IsDirectQualifier = json.Read<bool>("IsDirectQualifier");
            IsExtraQualifier = json.Read<bool>("IsExtraQualifier");
            IsSkipped = json.Read<bool>("IsSkipped");
            IsAdvancedByOfficial = json.Read<bool>("IsAdvancedByOfficial");
            AdvancedToGroup = json.Read<char?>("AdvancedToGroup");
            SelectedTimingMethod = json.Read<TimingMethod?>("SelectedTimingMethod");
        }
    }
}
