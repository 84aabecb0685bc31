using System.Collections.Generic;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.Formats.Progression
{
    /// <summary>
    /// Defines extension methods for rounds
    /// </summary>
    public static class RoundExtensions
    {
        #region Constants

        /// <summary>
        /// All of the rounds from finals to preliminaries
        /// </summary>
        public static Round[] AllRounds = [Round.Final, Round.SemiFinal, Round.QuarterFinal, Round.Heat, Round.Preliminary];


        /// <summary>
        /// Localized formatted text for rounds
        /// </summary>
        public static Dictionary<Round, string> Formatted = new()
        {
            [Round.Unspecified] = "(Unspecified)",
            [Round.Final] = "Final",
            [Round.SemiFinal] = "Semi-Final",
            [Round.QuarterFinal] = "Quarter-Final",
            [Round.Heat] = "Heat",
            [Round.Preliminary] = "Preliminary",
        };


        /// <summary>
        /// Name abbreviations such as there's no conflict
        /// </summary>
        public static Dictionary<Round, string> Shorthand = new()
        {
            [Round.Unspecified] = "(Unspecified)",
            [Round.Final] = "Final",
            [Round.SemiFinal] = "Semi",
            [Round.QuarterFinal] = "Quarter",
            [Round.Heat] = "Heat",
            [Round.Preliminary] = "Prelim",
        };


        /// <summary>
        /// The maximum value of a round
        /// </summary>
        public static Round Max { get; } = Round.Final;


        /// <summary>
        /// The minimum value of a round
        /// </summary>
        public static Round Min { get; } = Round.Preliminary;

        #endregion

        #region Plural Name

        /// <summary>
        /// Convert a round into a plural string
        /// </summary>
        /// <param name="round">The round to stringify</param>
        /// <returns>The name of the round in plural</returns>
        public static string ToPlural(this Round round)
        {
            // Preliminary has an irregular plural, and Unspecified has no plural at all. Every
            // other round takes its formatted name plus "s".
            switch (round)
            {
                case Round.Preliminary: return "Preliminaries";
                case Round.Unspecified: return "Unspecified";
            }

            return round.ToFormattedString() + "s";
        }

        #endregion

        #region Next/Previous rounds

        /// <summary>
        /// Get the next highest round
        /// </summary>
        /// <param name="round">The round to get the next round from</param>
        /// <returns>The next round in the round, or <see langword="null"/> if this is the <see cref="Max"/></returns>
        public static Round? Next(this Round round)
        {
            // Final is the highest enum value, so the next round is the one above it, going up
            // toward the final. For example, a SemiFinal returns Final.
            if (round == Round.Unspecified || round == Max)
            {
                return null;
            }

            return round + 1;
        }


        /// <summary>
        /// Get the next lowest round
        /// </summary>
        /// <param name="round">The round to get the previous round from</param>
        /// <returns>The previous round, or <see langword="null"/> if this is the <see cref="Min"/></returns>
        public static Round? Previous(this Round round)
        {
            // The previous round is the one below, going down toward preliminaries. Unspecified
            // has no neighbour in either direction.
            if (round == Round.Unspecified || round == Min)
            {
                return null;
            }

            return round - 1;
        }

        #endregion

        #region Formatted names


        /// <summary>
        /// Convert a round to a localized nice formatted string
        /// </summary>
        /// <param name="round">The round to convert</param>
        /// <returns>A string of what the round is meant to be called to be displayed for a user</returns>
        public static string ToFormattedString(this Round round)
        {
            return Formatted[round];
        }

        #endregion

        #region Abbreviations

        /// <summary>
        /// Get the abbreviation of a round
        /// </summary>
        /// <param name="round">The round to get the abbreviation of</param>
        /// <returns>The first character of the round</returns>
        public static char ToAbbreviation(this Round round)
        {
            // This takes the first letter of the enum identifier, not of the formatted name.
            return round.ToString()[0];
        }


        /// <summary>
        /// Get the shorthand of a round
        /// </summary>
        /// <param name="round">The round to get the shorthand of</param>
        /// <returns>The shorthand of the round</returns>
        public static string ToShorthand(this Round round)
        {
            return Shorthand[round];
        }

        #endregion


    }


}
