/*
 * Runs the command-line diagnostic modes in-process through Program.Main and checks the exit code
 * and the files each mode writes beside the test assembly. It also checks that the installer
 * unpacks its files. The integration and precision modes go through an account set up by Support,
 * so they need the service to be reachable.
 */
using System;
using System.IO;
using System.Linq;
using LightTranslate;
using Xunit;

// The diagnostic modes through Program.Main, and the installer's payload.
public class ProgramTests
{
    static string Output(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }
    /// <summary>
    /// Program.Main is judged by Environment.ExitCode, which is reset before and after each call so
    /// one mode's code never leaks into the next check.
    /// </summary>
    static int Main(params string[] args)
    {
        Environment.ExitCode = 0;
        Program.Main(args);
        int code = Environment.ExitCode;
        Environment.ExitCode = 0;
        return code;
    }
    static void Remove(params string[] names) { foreach (var n in names) File.Delete(Output(n)); }

    [Fact]
    public void SelfTestPassesAndWritesItsPreview()
    {
        Support.Fresh();
        Remove("self-test.txt", "preview.png");
        Assert.Equal(0, Main("--self-test"));
        Assert.StartsWith("PASS", File.ReadAllText(Output("self-test.txt")));
        Assert.True(File.Exists(Output("preview.png")));
    }

    [Fact]
    public void IntegrationTestNeedsTheAccountThenPasses()
    {
        Support.Fresh();
        Remove("integration-error.txt", "真实翻译测试.json");
        Assert.Equal(1, Main("--integration-test"));
        Assert.Contains("连接账号", File.ReadAllText(Output("integration-error.txt")));
        Support.Account();
        Assert.Equal(0, Main("--integration-test"));
        Assert.Contains("\"refinedTangential\":\"Tangential\"", File.ReadAllText(Output("真实翻译测试.json")));
    }

    [Fact]
    public void PrecisionTestMatchesWordsOfTheStoredTranslation()
    {
        Support.Account();
        Remove("精确选词测试.json", "精确选词效果.png");
        Assert.Equal(0, Main("--integration-test"));
        // The integration run comes first to store the translation the precision mode works from.
        // The transport cache is emptied in between.
        CloudTransport.Cache.Clear();
        Assert.Equal(0, Main("--precision-test"));
        Assert.Contains("\"chinese\":\"分量\"", File.ReadAllText(Output("精确选词测试.json")));
        Assert.True(File.Exists(Output("精确选词效果.png")));
    }

    [Fact]
    public void UiPreviewSavesThreePictures()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ui-preview-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, Main("--ui-preview", dir));
        Assert.Equal(3, Directory.GetFiles(dir, "*.png").Length);
    }

    [Fact]
    public void InstallerExtractsItsThreeFilesAndReplacesThem()
    {
        string dir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));
        OnlineInstaller.Extract(dir);
        // Extracting twice into one folder must overwrite, leaving exactly three files. The
        // executable is the running assembly, so the two sizes match.
        OnlineInstaller.Extract(dir);
        Assert.Equal(new[] { "QingyiOnline.exe", "使用说明.txt", "轻译联网.ico" }, Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new FileInfo(typeof(Program).Assembly.Location).Length, new FileInfo(Path.Combine(dir, "QingyiOnline.exe")).Length);
    }
}
