/*
 * Turns qualification-table text into RoundConfiguration records, each describing one round group:
 * how many skaters start in each race and how many move on. Parse walks every line-item match in
 * the text. It turns each skater spec into a per-race array through the GenerateRaces overloads
 * and yields one configuration per group, with a final split into one group per race. Each
 * configuration derives its total skaters, race count, qualifier count and next round from
 * SkatersOnLine and the qualifier fields, and round-trips through the JSON serializer by property
 * name.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Spin.Pillars;
using Spin.Pillars.Extensions;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Formats.Progression.Tables;

public class RoundConfiguration : ISerializable
{
    //direct +(next) -(non)
    private static readonly Regex _lineItemParser = new(@"(?<round>[A-Za-z])\s+((?<qualifiers>[\d\-\+]+)\s+)?(?<skaters>((\d{1,2}(\/|\*)\d{1,2}|[\d\,]+|\*[\d+]),?)+)\s?", RegexOptions.Compiled);
    /// <summary>
    /// Example: 2+3-1 reads as 2 direct, 3 next fastest and 1 non-qualifier; only the direct part
    /// is required.
    /// </summary>
    private static readonly Regex _qualifierParser = new(@"(?<direct>\d{1,2})(\+(?<next>\d{1,2}))?(\-(?<non>\d{1,2}))?", RegexOptions.Compiled);

    /// <summary>
    /// A line item is a round letter, optional qualifiers and a skater spec. The spec is a comma
    /// list of race sizes, a/b for a skaters over b races, a*b for a races of b, *n for one race of
    /// n, or a bare number split by the table's MaxSkatersOnLine. Because this is an iterator,
    /// nothing is parsed and no exception is thrown until the result is enumerated.
    /// </summary>
    public static IEnumerable<RoundConfiguration> Parse(QualificationTable qt, string text)
    {
        Match lineMatch = _lineItemParser.Match(text);


        if (!lineMatch.Success)
            throw new FormatException($"Qualification Table Line Item '{text}' was not in the correct format.");

        do
        {
            string roundCode = lineMatch.Groups["round"].Value;
            if (!Parsing.TryParseRound(roundCode, out Round type))
                throw new Exception($"{roundCode} is not a valid round.");
            var skaterText = lineMatch.Groups["skaters"].Value.Trim();
            // The order of checks matters: a comma sends the whole text, including any / or *
            // parts, to the string overload, and only text starting with * becomes a single race,
            // so *8 gives [8]; a bare 14 with MaxSkatersOnLine 6 gives [5, 5, 4].
            var skaters = skaterText.Contains(',')
                ? GenerateRaces(skaterText).ToArray()
                : skaterText.Contains('/')
                    ? GenerateRaces(skaterText).ToArray()
                    : skaterText.StartsWith('*')
                        ? (new[] { int.Parse(new string(skaterText.Skip(1).ToArray())) })
                        : skaterText.Contains('*')
                            ? GenerateRaces(skaterText).ToArray()
                            : GenerateRaces(qt, type, null, int.Parse(skaterText));
            // Group letters restart at A for each line item.
            char group = 'A';

            // A final line yields one configuration per race, lettered A, B, C and so on, each
            // holding only that race's skaters and no qualifier counts.
            if (type == Round.Final)
            {
                foreach (var onLine in skaters)
                    yield return new RoundConfiguration(Round.Final) { SkatersOnLine = new[] { onLine }, Group = group++ };
            }
            else
            {
                // Non-final lines must carry a qualifier spec; if the qualifiers group is empty,
                // matching fails and a FormatException is thrown.
                Match qualifiersMatch = _qualifierParser.Match(lineMatch.Groups["qualifiers"].Value);

                if (!qualifiersMatch.Success)
                    throw new FormatException($"{lineMatch.Groups["qualifiers"].Value} is not a valid qualifier designation");

                yield return new RoundConfiguration(type)
                {
                    Group = group++,
                    SkatersOnLine = skaters,
                    DirectQualifiers = int.Parse(qualifiersMatch.Groups["direct"].Value),
                    NextFastestSkaters = qualifiersMatch.Groups["next"].Success ? int.Parse(qualifiersMatch.Groups["next"].Value) : 0,
                    NonQualifiers = qualifiersMatch.Groups["non"].Success ? int.Parse(qualifiersMatch.Groups["non"].Value) : 0
                };
            }


        } while ((lineMatch = lineMatch.NextMatch()) is { Success: true });
    }

    public Round Type { get; set; }

    public char Group { get; set; }

    public int Skaters => SkatersOnLine.Sum();

    public int RankOffset { get; set; }

    public int[] SkatersOnLine { get; set; }

    public int? DirectQualifiers { get; set; }

    public int? NextFastestSkaters { get; set; }

    public int? NonQualifiers { get; set; }

    public int Races => SkatersOnLine.Length;

    /// <summary>
    /// Example: DirectQualifiers 2 over 4 races with NextFastestSkaters 3 gives 2*4+3 = 11.
    /// </summary>
    public int Qualifiers => DirectQualifiers == null ? 0 : (DirectQualifiers * Races) + NextFastestSkaters ?? 0;

    /// <summary>
    /// Relies on the following round having an enum value one higher.
    /// </summary>
    public Round? NextRound => Type == Round.Final ? null : Type + 1;

    /// <summary>
    /// The clone shares the same SkatersOnLine array, so editing its elements changes both
    /// configurations.
    /// </summary>
    public RoundConfiguration Clone() => new(Type)
    {
        Group = Group,
        RankOffset = RankOffset,
        SkatersOnLine = SkatersOnLine,
        DirectQualifiers = DirectQualifiers,
        NextFastestSkaters = NextFastestSkaters,
        NonQualifiers = NonQualifiers
    };

    void ISerializable.SerializeTo(JsonSerializer json)
    {
        // Only stored fields are written; Skaters, Races, Qualifiers and NextRound are derived and
        // recomputed after reading.
        json.Write(nameof(Type), Type);
        json.Write(nameof(Group), Group);
        json.Write(nameof(RankOffset), RankOffset);
        json.Write(nameof(SkatersOnLine), SkatersOnLine);
        json.Write(nameof(DirectQualifiers), DirectQualifiers);
        json.Write(nameof(NextFastestSkaters), NextFastestSkaters);
        json.Write(nameof(NonQualifiers), NonQualifiers);
    }

    void ISerializable.Deserialize(JsonDeserializer json)
    {
        // Fields are read back by the same names SerializeTo writes, so renaming a property
        // changes the JSON key on both sides.
        Type = json.Read<Round>(nameof(Type));
        Group = json.Read<char>(nameof(Group));
        RankOffset = json.Read<int>(nameof(RankOffset));
        SkatersOnLine = json.Read<int[]>(nameof(SkatersOnLine));
        DirectQualifiers = json.Read<int?>(nameof(DirectQualifiers));
        NextFastestSkaters = json.Read<int?>(nameof(NextFastestSkaters));
        NonQualifiers = json.Read<int?>(nameof(NonQualifiers));
    }

    public override string ToString() => $"{Group} {Type}";

    /// <summary>
    /// Example: 6,14/3,2*5 yields 6, then 4, 5, 5, then 5, 5.
    /// </summary>
    private static IEnumerable<int> GenerateRaces(string skaterRaces)
    {
        foreach (string numberOrExpression in skaterRaces.Split(','))
        {
            if (numberOrExpression.Contains('/'))
            {
                List<int> expression = numberOrExpression
                    .Split('/')
                    .Select(int.Parse)
                    .ToList();
                var skaters = expression[0];
                var races = expression[1];

                do
                {
                    // Integer division rounds down, so earlier races get the smaller share and the
                    // last race takes what is left: 14/3 gives 4, 5, 5.
                    int onLine = skaters / races;
                    yield return onLine;
                    skaters -= onLine;
                } while (--races > 0);
            }
            else if (numberOrExpression.Contains('*'))
            {
                List<int> expression = numberOrExpression
                    .Split('*')
                    .Select(int.Parse)
                    .ToList();
                // Here the first number counts races and the second gives skaters per race.
                var onLine = expression[1];
                var races = expression[0];

                for (int race = 0; race < races; race++)
                    yield return onLine;
            }
            else
                yield return int.Parse(numberOrExpression);
        }
    }

    /// <summary>
    /// Here a/b passes a skaters over b races, while a*b is read as b races holding a*b skaters, so
    /// 3*6 gives six races of 3; any other text throws FormatException.
    /// </summary>
    private static int[] GenerateRaces(QualificationTable qt, Round type, string skaterRaces)
    {
        if (skaterRaces.Contains('/'))
        {
            List<int> expression = skaterRaces
                .Split('/')
                .Select(int.Parse)
                .ToList();

            return GenerateRaces(qt, type, expression[1], expression[0]);
        }
        if (skaterRaces.Contains('*'))
        {
            List<int> expression = skaterRaces
                .Split('*')
                .Select(int.Parse)
                .ToList();

            return GenerateRaces(qt, type, expression[1], expression[0] * expression[1]);

        }

        
        throw new FormatException();
    }

    /// <summary>
    /// Splits skatersToAssign as evenly as possible, larger races first: with no race count, 14
    /// skaters and MaxSkatersOnLine 6 give ceil(14/6) = 3 races of 5, 5, 4.
    /// </summary>
    private static int[] GenerateRaces(QualificationTable qt, Round type, int? numberOfRaces, int skatersToAssign)
    {
        var raceset = new List<int>();
        var remaining = skatersToAssign;

        // A final puts every skater in one race and leaves none, so with no race count the loop
        // adds no further races.
        if (type == Round.Final)
        {
            raceset.Add(remaining);
            remaining = 0;
        }

        int races = numberOfRaces ?? (int)Math.Ceiling(remaining / (float)qt.MaxSkatersOnLine);
        for (int race = 0; race < races; race++)
        {
            // Each race takes the remaining skaters divided by the races left, rounded up;
            // Math.Min stops it from taking more than remain.
            var onLine = Math.Min(remaining, (int)Math.Ceiling(remaining / (float)(races - race)));
            raceset.Add(onLine);
            remaining -= onLine;
        }

        return raceset.ToArray();
    }

    /// <summary>
    /// Used by Parse and Clone, which fill the other properties through initializers.
    /// </summary>
    private RoundConfiguration(Round type) => Type = type;

    /// <summary>
    /// DirectQualifiers and NextFastestSkaters are both set here, so Qualifiers has a value for an
    /// object made this way until they are changed.
    /// </summary>
    public RoundConfiguration(Round type, char group, int[] skatersOnLine, int directQualifiers, int nextFastest = 0, int? skaters = null, int rankOffset = 0)
    {
        Type = type;
        Group = group;
        RankOffset = rankOffset;
        SkatersOnLine = skatersOnLine;
        DirectQualifiers = directQualifiers;
        NextFastestSkaters = nextFastest;
    }
}
