using System;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

public class DateFmtTests
{
    [Fact]
    public void NoDateGivesEmptyText_AndUnspecifiedIsReadAsUtc()
    {
        Assert.Equal("", DateFmt.UtcToLocalForUser(DateTime.MinValue));
        var utc = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var unspecified = DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
        Assert.Equal(DateFmt.UtcToLocalForUser(utc), DateFmt.UtcToLocalForUser(unspecified));
    }
}
