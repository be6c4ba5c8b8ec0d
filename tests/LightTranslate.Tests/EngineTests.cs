using System.Collections.Generic;
using LightTranslate;
using Xunit;

public class EngineTests
{
    [Fact]
    public void OccurrenceCountsOverlappingHitsAndRejectsBadInput()
    {
        Assert.Equal(1, Engine.Occurrence("aaa", "aa", 1));
        Assert.Equal(-1, Engine.Occurrence("abc", "", 0));
        Assert.Equal(-1, Engine.Occurrence("abc", "a", -1));
        Assert.Equal(-1, Engine.Occurrence("abc", "a", 1));
    }
}
