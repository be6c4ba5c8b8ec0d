using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Settings go to a folder of this test run; forms are pumped until a condition holds.
static class Support
{
    static Support()
    {
        string home = Path.Combine(Path.GetTempPath(), "lighttranslate-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
    public static void Fresh() { if (File.Exists(Config.PathName)) File.Delete(Config.PathName); CloudTransport.Cache.Clear(); }
    public static bool Until(Func<bool> done, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }
    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
}
