/*
 * Turns loosely formatted text from imported results and settings into rounds, sanctions, times
 * and genders. Each Parse method wraps its Try counterpart and throws on failure. Time parsing
 * tries a fixed sequence of formats, and the first one that matches wins. Excel day fractions and
 * packed digit strings are read as minutes, seconds and milliseconds.
 */
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System;
using Spin.Pillars;
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.Config;
using OBLAVAN.Tempus.Metrics;

namespace OBLAVAN.Tempus.IO;

public static class Parsing
{
  /// <summary>
  /// Matches three or more digits, a dot, then one to three digits, such as "12345.6". All but the
  /// last two leading digits are minutes and the last two are seconds.
  /// </summary>
  private static Regex _longTime;
  static Parsing()
  {
    _longTime = new Regex("^(\\d{3,})\\.(\\d{1,3})$", RegexOptions.Compiled);
  }

  /// <summary>
  /// Keys are the upper-cased abbreviation and shorthand of every round. ToDictionary throws during
  /// type initialisation if two rounds share a key.
  /// </summary>
  private static Dictionary<string, Round> RoundAbbreviations { get; } = 
    RoundExtensions.AllRounds.Select(x => (x, x.ToAbbreviation().ToString()))
    .Concat(RoundExtensions.AllRounds.Select(x => (x, x.ToShorthand())))
    .ToDictionary(x => x.Item2.ToUpper(), x => x.x);
  public static Round ParseRound(string value)
  {
    if(!TryParseRound(value, out var round))
    {
      throw new Exception($"Unable to parse round from value '{value}'");
    }
    return round;
  }
  public static bool TryParseRound(string value, out Round round)
  {
    // The abbreviation lookup runs first, then a case-insensitive enum name. A null value throws
    // at ToUpper.
    return RoundAbbreviations.TryGetValue(value.ToUpper(), out round) || Enum.TryParse(value, true, out round);
  }
  public static SanctionCode ParseSanction(Rules rules, string value)
  {
    if(!TryParseSanction(rules, value, out var sanction))
    {
      throw new Exception($"Unable to prase sanction from value '{value}'");
    }
    return sanction;
  }
  public static bool TryParseSanction(Rules rules, string value, out SanctionCode sanction)
  {
    return rules.Sanctions.TryGetValue(value, out sanction);
  }
  public static TimeSpan ParseTime(string value)
  {
    return TryParseTime(value).Assert();
  }
  public static Attempt<TimeSpan> TryParseExcelTime(string value, int precision = 3)
  {
    // A number below 0.3 of a day (7.2 hours) is taken as an Excel time fraction. Anything else
    // goes through the text formats.
    if(double.TryParse(value, out var oaDate) && oaDate < 0.3)
    {
      return ParseExcelTime(oaDate);
    }
    else
    {
      return TryParseTime(value, precision);
    }
  }
  private static TimeSpan ParseExcelTime(double value)
  {
    var tod = DateTime.FromOADate(value).TimeOfDay;
    // A whole-second value with hours set was typed as m:ss but stored as h:mm. So 0.0625
    // (1:30:00) becomes 1 minute 30 seconds.
    if(tod.Hours > 0 && tod.Milliseconds == 0)
    {
      return new TimeSpan(0, tod.Hours, tod.Minutes);
    }
    else
    {
      return tod;
    }
  }
  public static Attempt<TimeSpan> TryParseTime(string value, int precision = 3)
  {
    if(value.Trim() == "-")
    {
      return TimeSpan.Zero;
    }
    // TryParseExact with fff needs exactly three fraction digits, so "1:23.45" falls through to
    // the later checks.
    if (value.Contains(':') && TimeSpan.TryParseExact(value, @"m\:ss\.fff", null, out var mss))
    {
      return mss;
    }
    var match = _longTime.Match(value);
    if (match.Success)
    {
      var seconds = int.Parse(match.Groups[1].Value);
      var fractions = int.Parse(match.Groups[2].Value.PadRight(3, '0'));
      // "130.5" gives minutes 1, seconds 30 and fractions "500", so 1:30.500.
      return new TimeSpan(0, 0, seconds / 100, seconds % 100, fractions);
    }
    if (value.Contains('.') && TimeSpan.TryParseExact(value, @"ss\.fff", null, out var smss))
    {
      return smss;
    }
    if (decimal.TryParse(value, out var val))
    {
      // Values of 100 or more are packed digits. With precision 3, 123456 becomes 1:23.456, and
      // with precision 2, 12345 becomes 1:23.450. Smaller values are plain seconds converted at
      // 10,000,000 ticks each, so 42.5 becomes 42.5 s.
      return (val >= 100M)
        ? (precision switch
        {
          3 => new TimeSpan(0, 0, (int)(val / 100000M), (int)(val / 1000M) % 100, (int)val % 1000),
          2 => new TimeSpan(0, 0, (int)(val / 10000M), (int)(val / 100M) % 100, (int)val % 100 * 10),
          _ => throw new NotSupportedException($"Precision {precision} not supported")
        })
        : TimeSpan.FromTicks((long)(val * 10000000M));
    }
    if (TimeSpan.TryParse(value, out var ts))
    {
      return ts;
    }
    return new Attempt<TimeSpan>($"Time '{value}' is not in the correct format");
  }
  public static bool TryParseGender(string value, out Gender gender)
  {
    if(value == null)
    {
      gender = Gender.Unspecified;
      return false;
    }
    var v = value.ToLower();
    // Matching ignores case. Any unlisted word gives Unspecified and a false result.
    gender = v == "male" || v == "m" || v == "men" || v == "man" || v == "mens" || v == "boys" ? Gender.Male
          : v == "female" || v == "f" || v == "women" || v == "woman" || v == "ladies" || v == "girls" ? Gender.Female
          : v == "mixed" || v == "x" ? Gender.Mixed
          : Gender.Unspecified;
    return gender != Gender.Unspecified;
  }
}
