// Tests of the Activity (Timeline), agent-task audit (Dispatch) and Chats (Syndication) parts.
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Areas.Timeline;
using Xunit;

namespace GalsaTra.Tests;

public class TimelineTests
{
    // The 15-bit format words of ISO/IEC 18004 (table C.1) for mask 0 and mask 5: the level's two
    // bits come from the enum's value, so a level order other than M, L, H, Q writes another
    // level's word and a reader decodes the wrong error correction.
    [Theory]
    [InlineData("L", 0, 0x77C4)]
    [InlineData("M", 0, 0x5412)]
    [InlineData("Q", 0, 0x355F)]
    [InlineData("H", 0, 0x1689)]
    [InlineData("M", 5, 0x40CE)]
    public void QrFormatBitsFollowTheStandardForEveryLevel(string level, int mask, int word)
    {
        Assert.Equal(word, ActQrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Timeline.ActQrEcc>(level), mask));
        Assert.Equal(word, GalsaTra.App.Areas.Syndication.QrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Syndication.QrEcc>(level), mask));
    }
}
