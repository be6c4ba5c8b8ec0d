/*
 * Pins down Engine's substring counting and locating and how alignment pairs become spans or are
 * pruned, plus Lang's test for Chinese text.
 */
using System.Collections.Generic;
using System.Linq;
using LightTranslate;
using Xunit;

public class EngineTests
{
    [Fact]
    public void OccurrenceCountsOverlappingHitsAndRejectsBadInput()
    {
        // In "aaa" the hits of "aa" start at 0 and 1, so occurrence 1 is at index 1. An empty
        // needle, a negative occurrence or one past the last hit give -1.
        Assert.Equal(1, Engine.Occurrence("aaa", "aa", 1));
        Assert.Equal(-1, Engine.Occurrence("abc", "", 0));
        Assert.Equal(-1, Engine.Occurrence("abc", "a", -1));
        Assert.Equal(-1, Engine.Occurrence("abc", "a", 1));
    }

    [Fact]
    public void AlignDropsPairsThatAreNotFound()
    {
        Assert.Empty(Engine.Align("x", new Answer { translation = "y" }));
        var spans = Engine.Align("the cat", new Answer { translation = "那只猫", alignments = new List<Pair> {
            null, new Pair { source = "cat", target = "猫" }, new Pair { source = "dog", target = "狗" }, new Pair { source = "cat", target = "猫", sourceOccurrence = 1 } } });
        var only = Assert.Single(spans);
        // Only the first cat pair survives: the null pair, the unfound dog pair and the pair
        // asking for a second "cat" are dropped. Its span starts at 4 with length 3 in "the cat",
        // and at 2 with length 1 in the translation.
        Assert.Equal(new[] { 4, 3, 2, 1 }, new[] { only.S, only.SL, only.T, only.TL });
    }

    [Fact]
    public void ResolveOccurrencesGivesDistinctHitsAndEarlierPairsWin()
    {
        var answer = new Answer { translation = "猫和猫", alignments = new List<Pair> {
            new Pair { source = "the cat", target = "猫", sourceOccurrence = 5 }, new Pair { source = "the cat", target = "猫" },
            new Pair { source = "the", target = "和" }, new Pair { source = "", target = "和" } } };
        Engine.ResolveOccurrences("the cat and the cat", answer);
        Assert.Equal(new[] { "the cat", "the cat" }, answer.alignments.Select(p => p.source));
        Assert.Equal(new[] { 0, 1 }, answer.alignments.Select(p => p.sourceOccurrence));
        Assert.Equal(new[] { 0, 1 }, answer.alignments.Select(p => p.targetOccurrence));
    }

    [Fact]
    public void LocationsAreCaseInsensitiveAndDoNotOverlap()
    {
        // Case is ignored, and the search resumes after each hit, so "AA" in "aAaa" is found at 0
        // and 2 but not at 1.
        Assert.Equal(new[] { 0, 2 }, Engine.Locations("aAaa", "AA"));
        Assert.Empty(Engine.Locations("a b", " "));
    }

    [Fact]
    public void IsChineseWeighsIdeographsAgainstLatinRuns()
    {
        Assert.True(Lang.IsChinese("Hello 世界"));
        Assert.False(Lang.IsChinese("Hello big 世"));
        Assert.False(Lang.IsChinese("Hello"));
        Assert.False(Lang.IsChinese(""));
    }
}
