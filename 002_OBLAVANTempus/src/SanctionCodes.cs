/*
 * A list of sanction codes built from a JSON object, one code per property in property order, with
 * lookup by name or by abbreviation.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVAN.Tempus
{
    public class SanctionCodes : List<SanctionCode>
    {
        public static SanctionCodes Parse(JObject source)
        {
            return new SanctionCodes(source.Properties().Select(SanctionCode.Parse));
        }

        public SanctionCodes(IEnumerable<SanctionCode> collection) : base(collection) { }

        public SanctionCodes(int capacity) : base(capacity) { }

        /// <summary>
        /// Matches either field, ignoring case under the current culture, and returns the first
        /// match or null.
        /// </summary>
        public SanctionCode this[string nameOrAbbreviation]
        {
            get => this.FirstOrDefault(x =>
                string.Equals(x.Name, nameOrAbbreviation, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(x.Abbreviation, nameOrAbbreviation, StringComparison.CurrentCultureIgnoreCase)
            );
        }

        /// <summary>
        /// Unlike the indexer, this compares with exact, case-sensitive equality, so a differently
        /// cased name found by the indexer is not found here.
        /// </summary>
        public bool TryGetValue(string nameOrAbbreviation, out SanctionCode sanction)
        {
            return !((sanction = this.FirstOrDefault(x =>
                x.Name == nameOrAbbreviation ||
                x.Abbreviation == nameOrAbbreviation
            )) == null);
        }

        /// <summary>
        /// Each code is cloned, so the copy shares no SanctionCode objects with this list.
        /// </summary>
        public SanctionCodes Clone()
        {
            return new SanctionCodes(this.Select(x => x.Clone()));
        }
    }
}
