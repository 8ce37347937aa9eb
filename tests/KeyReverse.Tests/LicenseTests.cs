using System;
using KeyReverse;
using Xunit;

public class LicenseTests
{
    [Theory]
    [InlineData(29, "Trial", 1)]
    [InlineData(30, "Limited", 30)]
    [InlineData(59, "Limited", 1)]
    [InlineData(60, "Blocked", 0)]
    [InlineData(-5, "Trial", 30)]
    public void TrialThenLimitedThenBlocked(int day, string expected, int left)
    {
        // Start is at 18:00 and "now" is at 09:00, so days count by calendar date: day 29 is Trial
        // with 1 left, day 30 is Limited with 30, day 60 is Blocked. A clock before the start
        // still gives the full 30 trial days.
        var start = new DateTime(2026, 11, 1, 18, 0, 0);
        Assert.Equal(expected, License.Compute(false, start, start.Date.AddDays(day).AddHours(9), out int daysLeft).ToString());
        Assert.Equal(left, daysLeft);
    }

    [Fact]
    public void KeyWinsOverAnyDate()
    {
        Assert.Equal(LicenseState.Licensed, License.Compute(true, new DateTime(2020, 1, 1), new DateTime(2026, 12, 1), out _));
    }
}
