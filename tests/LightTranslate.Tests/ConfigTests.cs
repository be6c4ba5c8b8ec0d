/*
 * Exercises Config and AppFilter without the network. Validate reports a missing token before
 * missing consent, and SetToken keeps only a protected form that an empty string clears. Load
 * returns the default exclusion list when the file is malformed or holds JSON null, and exclusion
 * lookups ignore case.
 */
using System.Collections.Generic;
using System.IO;
using LightTranslate;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void ValidateAsksForTheAccountBeforeConsent()
    {
        var config = Support.Fresh();
        // The first Validate fails on the missing token and the second fails on consent; it
        // returns without throwing only once both are present.
        Assert.Contains("连接码", Assert.ThrowsAny<System.Exception>(() => config.Validate()).Message);
        config.SetToken("token");
        Assert.Contains("同意", Assert.ThrowsAny<System.Exception>(() => config.Validate()).Message);
        config.UploadConsent = true;
        config.Validate();
    }

    [Fact]
    public void TokenIsStoredProtectedAndClearedByEmpty()
    {
        var config = new Config();
        config.SetToken("secret");
        Assert.Equal("secret", config.Token);
        Assert.DoesNotContain("secret", config.ProtectedAccountToken);
        config.SetToken("");
        Assert.Equal("", config.ProtectedAccountToken);
    }

    [Fact]
    public void LoadFallsBackToDefaults()
    {
        Support.Fresh();
        Directory.CreateDirectory(Path.GetDirectoryName(Config.PathName));
        foreach (var text in new[] { "{broken", "null" })
        {
            File.WriteAllText(Config.PathName, text);
            Assert.Equal(AppFilter.DefaultList(), Config.Load().ExcludedApps);
        }
    }

    [Fact]
    public void ExclusionsCompareIgnoringCaseAndToggle()
    {
        var list = new List<string> { "KeePass" };
        Assert.True(AppFilter.Contains(list, "keepass"));
        Assert.False(AppFilter.Contains(list, ""));
        Assert.False(AppFilter.Toggle(list, "KEEPASS"));
        Assert.Empty(list);
        Assert.True(AppFilter.Toggle(list, "xterm"));
        Assert.Equal(new[] { "xterm" }, list);
    }
}
