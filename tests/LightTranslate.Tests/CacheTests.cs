/*
 * Unit tests of StudyCache eviction, clearing and keys, and of how UpdateChecker validates a
 * manifest and compares versions. They create no App and no forms.
 */
using LightTranslate;
using Xunit;

public class CacheTests
{
    [Fact]
    public void EvictsTheLeastRecentlyUsedAndAReadProtects()
    {
        // With a capacity of two, reading "a" leaves "b" least recently used, so putting "c"
        // evicts "b".
        var cache = new StudyCache(2);
        cache.Put("a", "1", cache.Epoch);
        cache.Put("b", "2", cache.Epoch);
        string value;
        Assert.True(cache.TryGet("a", out value));
        cache.Put("c", "3", cache.Epoch);
        Assert.False(cache.TryGet("b", out value));
        Assert.True(cache.TryGet("a", out value));
        Assert.Equal("1", value);
    }

    [Fact]
    public void ClearDropsAPutStartedBeforeIt()
    {
        var cache = new StudyCache(2);
        // The epoch is taken before Clear, so the later Put is stale and is dropped, leaving the
        // cache empty.
        int epoch = cache.Epoch;
        cache.Clear();
        cache.Put("a", "1", epoch);
        Assert.Equal(0, cache.Count);
    }

    [Fact]
    public void KeyPrefixesLengths()
    {
        // "ab"+"c" and "a"+"bc" must give different keys, and a null first part gives the same key
        // as "".
        Assert.NotEqual(StudyCache.Key("ab", "c"), StudyCache.Key("a", "bc"));
        Assert.Equal(StudyCache.Key(null, "x"), StudyCache.Key("", "x"));
    }

    [Fact]
    public void UpdateManifestIsCheckedAndCompared()
    {
        // The version must be a JSON string under the named channel. A number, another channel, or
        // text that is not JSON fails.
        Assert.True(UpdateChecker.IsValid("{\"online\":{\"version\":\"0.8\"}}", "online"));
        Assert.False(UpdateChecker.IsValid("{\"online\":{\"version\":0.8}}", "online"));
        Assert.False(UpdateChecker.IsValid("{\"offline\":{\"version\":\"0.8\"}}", "online"));
        Assert.False(UpdateChecker.IsValid("not json", "online"));
        // Notes of 130 characters are cut to 120 plus "…". A version of 0.7 against 0.7.0 is not
        // newer and gives null, as does a version with five parts or one that is not a number.
        var release = UpdateChecker.Interpret("{\"online\":{\"version\":\"0.7.1\",\"notes\":\"" + new string('新', 130) + "\"}}", "online", "0.7.0");
        Assert.Equal("0.7.1", release.Display);
        Assert.Equal(new string('新', 120) + "…", release.Notes);
        Assert.Null(UpdateChecker.Interpret("{\"online\":{\"version\":\"0.7\"}}", "online", "0.7.0"));
        Assert.False(UpdateChecker.IsNewer("1.2.3.4.5", "0.7"));
        Assert.False(UpdateChecker.IsNewer("x", "0.7"));
    }
}
