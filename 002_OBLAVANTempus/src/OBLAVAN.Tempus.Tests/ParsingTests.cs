/*
 * Tests the Parsing helpers that turn text into times, Excel day fractions, rounds and genders,
 * and checks the ages a Skater reports. The Try methods return an attempt holding Success, Result
 * and Error, and ParseTime throws where TryParseTime would fail.
 */
using OBLAVAN.Tempus.Formats.Progression;
using OBLAVAN.Tempus.IO;

namespace OBLAVAN.Tempus.Tests;

public class ParsingTests
{
   /// <summary>
   /// Packed digits count seconds in the last two places and minutes in the rest. "102.5" is 1
   /// minute 2.5 seconds, and "10234.5" is 102 minutes 34.5 seconds, which is 1:42:34.5. With no
   /// point, the last three digits are milliseconds, so "102345" is 1:02.345. A lone "-" reads as
   /// zero.
   /// </summary>
   [Theory]
   [InlineData("1:02.345", 0, 1, 2, 345)]
   [InlineData("102.5", 0, 1, 2, 500)]
   [InlineData("10234.5", 1, 42, 34, 500)]
   [InlineData("102345", 0, 1, 2, 345)]
   [InlineData("45.67", 0, 0, 45, 670)]
   [InlineData("-", 0, 0, 0, 0)]
   public void TryParseTime_ReadsTextPackedDigitsAndSeconds(string text, int hours, int minutes, int seconds, int milliseconds)
   {
      var attempt = Parsing.TryParseTime(text);

      Assert.True(attempt.Success);
      Assert.Equal(new TimeSpan(0, hours, minutes, seconds, milliseconds), attempt.Result);
   }

   [Fact]
   public void TryParseTime_BadValueFailsWithItsText()
   {
      var attempt = Parsing.TryParseTime("fast");

      Assert.False(attempt.Success);
      Assert.Contains("'fast'", attempt.Error);
      Assert.ThrowsAny<Exception>(() => Parsing.ParseTime("fast"));
   }

   [Fact]
   public void SkaterAge_CountsLeapDays()
   {
      // two days before the 24th birthday, six leap days later
      var skater = new Skater(new Competition(new Config.Presets(new(), new(), new(), null!))) { DateOfBirth = new DateTime(2000, 6, 12) };
      // The birthday in June 2024 has not come yet, so the age stays 23.
      Assert.Equal(23, skater.GetSkaterAge(new DateTime(2024, 6, 10)));

      // BirthAge measures against today, so a birthday two days ahead still gives 23.
      skater.DateOfBirth = DateTime.Today.AddYears(-24).AddDays(2);
      Assert.Equal(23, skater.BirthAge);
   }

   [Fact]
   public void TryParseExcelTime_ReadsADayFractionAndFallsBackToText()
   {
      // 62.5 / 86400 is 62.5 seconds as a fraction of a day, the form Excel stores times in, and
      // "R" keeps every digit. "44.12" must be read as a time in seconds, not as a number of days.
      Assert.Equal(new TimeSpan(0, 0, 1, 2, 500), Parsing.TryParseExcelTime((62.5 / 86400).ToString("R")).Result);
      Assert.Equal(new TimeSpan(0, 0, 0, 44, 120), Parsing.TryParseExcelTime("44.12").Result);
   }

   [Theory]
   [InlineData("q", Round.QuarterFinal)]
   [InlineData("SEMI", Round.SemiFinal)]
   [InlineData("Prelim", Round.Preliminary)]
   [InlineData("heat", Round.Heat)]
   [InlineData("final", Round.Final)]
   public void ParseRound_ByAbbreviationShorthandOrName(string text, Round expected)
   {
      Assert.Equal(expected, Parsing.ParseRound(text));
      // Every case also checks that a name matching no known round fails without throwing.
      Assert.False(Parsing.TryParseRound("Round of 16", out _));
   }

   [Theory]
   [InlineData("M", Gender.Male, true)]
   [InlineData("Ladies", Gender.Female, true)]
   [InlineData("x", Gender.Mixed, true)]
   [InlineData("other", Gender.Unspecified, false)]
   [InlineData(null, Gender.Unspecified, false)]
   public void TryParseGender(string? text, Gender expected, bool parsed)
   {
      // The null case goes through the null-forgiving operator and must give false with
      // Unspecified.
      Assert.Equal(parsed, Parsing.TryParseGender(text!, out var gender));
      Assert.Equal(expected, gender);
   }
}
