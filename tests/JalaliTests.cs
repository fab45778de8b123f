/*
 * Checks Jalali's date handling. Parse must accept Persian or Latin digits, slash or hyphen
 * separators and Gregorian years, and must reject incomplete, out-of-range or non-numeric dates.
 * ToJalali and YearBounds are checked on the leap year 1403.
 */
using Xunit;

namespace IxvoZo.Tests;

public class JalaliTests
{
    [Theory]
    [InlineData("۱۴۰۲/۰۱/۰۱")]
    [InlineData("1402-1-1")]
    [InlineData("2023/03/21")]
    public void ParseReadsPersianDigitsEitherSeparatorAndGregorianYears(string s) =>
        Assert.Equal(new DateTime(2023, 3, 21), Jalali.Parse(s));

    [Theory]
    [InlineData("1402/01")]
    [InlineData("1402/12/30")]
    [InlineData("1402/ab/01")]
    public void ParseRejectsBadDates(string s) => Assert.Throws<AgentError>(() => Jalali.Parse(s));

    [Fact]
    public void ToJalaliAndYearBoundsOfALeapYear()
    {
        Assert.Equal("1403/12/30", Jalali.ToJalali(new DateTime(2025, 3, 20)));
        Assert.Equal((new DateTime(2024, 3, 20), new DateTime(2025, 3, 20)), Jalali.YearBounds(1403));
    }
}
