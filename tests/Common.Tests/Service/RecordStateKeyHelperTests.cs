/*
 * Pin down RecordStateKeyHelper. Normalize trims and turns null or blank into empty, and Build
 * writes each normalized part as its length, a colon and the text, joined by "|". Compare orders
 * two level, type, code, state tuples field by field after normalizing.
 */
using Common.Service.Helpers;

namespace Common.Tests.Service;

public class RecordStateKeyHelperTests
{
    [Fact]
    public void BuildPrefixesEachNormalizedPartWithItsLength()
    {
        // The length prefix marks where "a|b c" ends even though it contains the separator, and
        // the blank part becomes "0:".
        Assert.Equal("2:L1|4:type|0:|5:a|b c", RecordStateKeyHelper.Build(" L1 ", "type", "  ", "a|b c"));
    }

    [Fact]
    public void CompareOrdersByLevelThenTypeThenCodeThenState()
    {
        Assert.True(RecordStateKeyHelper.Compare("1", "z", "z", "z", "2", "a", "a", "a") < 0);
        Assert.True(RecordStateKeyHelper.Compare("1", "b", "a", "a", "1", "a", "z", "z") > 0);
        Assert.True(RecordStateKeyHelper.Compare("1", "a", "a", "a", "1", "a", "b", "a") < 0);
        Assert.True(RecordStateKeyHelper.Compare("1", "a", "a", "b", "1", "a", "a", "a") > 0);
        // Padding, and null versus empty, make no difference once values are normalized.
        Assert.Equal(0, RecordStateKeyHelper.Compare(" 1", null, "a", "b", "1 ", "", "a", "b"));
    }

    [Fact]
    public void NormalizeTrimsAndTurnsBlankIntoEmpty()
    {
        Assert.Equal(string.Empty, RecordStateKeyHelper.Normalize(null));
        Assert.Equal(string.Empty, RecordStateKeyHelper.Normalize(" \t "));
        Assert.Equal("a b", RecordStateKeyHelper.Normalize(" a b "));
    }
}
