using System;
using System.Linq;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression
{

    /// <summary>
    /// A skater that has been forfeit from the round
    /// </summary>
    public class RoundExclusion : ISerializable
    {

        #region Properties



        /// <summary>
        /// The round that the skater has been forfeit from
        /// </summary>
        public ProgressionRound Round { get; private set; }


        /// <summary>
        /// The skater that has been given a sanction
        /// </summary>
        public Skater Skater { get; private set; }


        /// <summary>
        /// The reason the skater has been forfeit.
        /// This is only applicable where Sanction is null
        /// </summary>
        public RoundExclusionReason Reason { get; private set; }


        /// <summary>
        /// The race result that caused the write up to exist
        /// </summary>
        public RaceResult Sanction { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Create a new skater exclusion
        /// </summary>
        /// <param name="round">The round that the skater is forfeit from</param>
        /// <param name="skater">The excluded skater</param>
        /// <param name="reason">The reason the skater is excluded</param>
        public RoundExclusion(ProgressionRound round, Skater skater, RoundExclusionReason reason)
        {
            // Round and skater are required. The reason may take any value, including Sanctioned.
            if (round == null)
            {
                throw new ArgumentNullException(nameof(round));
            }
            else if (skater == null)
            {
                throw new ArgumentNullException(nameof(skater));
            }

            Round = round;
            Skater = skater;
            Reason = reason;
        }


        /// <summary>
        /// Create a new sanctioned skater exclusion
        /// </summary>
        /// <param name="round">The round that the skater is forfeit from</param>
        /// <param name="skater">The excluded skater</param>
        /// <param name="sanctioned">The race that results in the sanction</param>
        public RoundExclusion(ProgressionRound round, Skater skater, RaceResult sanctioned) : this(round, skater, RoundExclusionReason.Sanctioned)
        {
            // A sanctioned exclusion must point to a result that actually carries at least one
            // sanction.
            if (sanctioned == null)
            {
                throw new ArgumentNullException(nameof(sanctioned));
            }
            else if (!sanctioned.Sanctions.Any())
            {
                throw new Exception("Skater was not sanctioned in the given rance");
            }

            Sanction = sanctioned;
        }

        #endregion

        #region Implementation

        /// <inheritdoc />
        public override string ToString()
        {
            // Anything other than Scratched is shown by the abbreviation of the first sanction
            // code that stops progression. This requires Sanction to be set and to hold such a
            // code, otherwise it throws.
            if (Reason == RoundExclusionReason.Scratched)
            {
                return "Scratched";
            }
            else
            {
                return Sanction.Sanctions.First(x => !x.Code.CanProgress).Code.Abbreviation;
            }
        }

        #endregion


        #region Serialization

        void ISerializable.SerializeTo(JsonSerializer json)
        {
            json.Write("Round", Round);
            json.Write("Skater", Skater);
            json.Write("Reason", Reason);
            json.Write("Sanction", Sanction);
        }

        void ISerializable.Deserialize(JsonDeserializer json)
        {
            Round = json.Read<ProgressionRound>("Round");
            Skater = json.Read<Skater>("Skater");
            Reason = json.Read<RoundExclusionReason>("Reason");
            Sanction = json.Read<RaceResult>("Sanction");
        }
        #endregion
    }
}
