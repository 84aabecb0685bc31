/*
 * Holds a span of whole rows on a named sheet, parsed from text of the form 'Sheet'!$start:$end;
 * Reference.Parse tries this form before a cell reference.
 */
using System.Text.RegularExpressions;

namespace OBLAVAN.Tempus.IO.Excel
{
    public class RowReference : Reference
    {
        /// <summary>
        /// The sheet name must be quoted and both row numbers need dollar signs; the pattern is
        /// unanchored, so it can match inside longer text.
        /// </summary>
        private static Regex _parser = new Regex(@"'(?<sheet>[\w\s]+)'!\$(?<start>\d+):\$(?<end>\d+)", RegexOptions.Compiled);

        public static RowReference Parse(string text)
        {
            if (!TryParse(text, out var reference))
                throw new System.FormatException($@"{text} is not a valid row reference");

            return reference;
        }

        /// <summary>
        /// parse a string as a row reference, such as:
        /// ```
        /// 'Vault Entry Protocol'!$8:$8
        /// ```
        /// </summary>
        public static bool TryParse(string value, out RowReference reference)
        {
            var match = _parser.Match(value);
            if (!match.Success)
            {
                reference = null;
                return false;
            }

            reference = new RowReference(match.Groups["sheet"].Value, int.Parse(match.Groups["start"].Value), int.Parse(match.Groups["end"].Value));
            return true;
        }

        public RowReference(string sheet, int start, int end)
        {
            Sheet = sheet;
            Start = start;
            End = end;
        }

        public string Sheet { get; set; }

        public int Start { get; set; }

        public int End { get; set; }

        /// <summary>
        /// Inclusive count: $8:$8 gives 1, $8:$10 gives 3.
        /// </summary>
        public int Count => End - Start + 1;
    }
}
