using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Settings go to a folder of this test run; forms are pumped until a condition holds; modal
// dialogs opened meanwhile are handed to a callback and closed.
static class Support
{
    static Support()
    {
        string home = Path.Combine(Path.GetTempPath(), "lighttranslate-tests-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
    // Mono resumes every await on a form's thread through one control of the first thread that made
    // a form. xunit may run a later test on another thread, whose awaits would then never resume, so
    // that control is made again on this thread.
    public static Config Fresh()
    {
        var post = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
        if (((Control)post.GetValue(null)).InvokeRequired) { var control = new Control(); control.CreateControl(); post.SetValue(null, control); }
        if (File.Exists(Config.PathName)) File.Delete(Config.PathName);
        CloudTransport.Cache.Clear();
        return new Config();
    }
    // A config connected to the service stand-in with a new code, consent given and saved.
    public static Config Account()
    {
        var config = Fresh();
        string code = ConnectCode();
        string reply = System.Threading.Tasks.Task.Run(() => CloudTransport.Http(new Config(), "/api/app/connect", new { code }, CancellationToken.None)).Result;
        config.SetToken(Regex.Match(reply, "\"token\":\"([0-9a-f]+)\"").Groups[1].Value);
        config.UploadConsent = true;
        config.Save();
        return config;
    }
    // A new one-time code from the account page of the service stand-in.
    public static string ConnectCode()
    {
        return Regex.Match(new HttpClient().GetStringAsync("https://app-site.example/account").Result, "[0-9a-f]{64}").Value;
    }
    public static bool Until(Func<bool> done, int ms = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }
    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }
    public static ToolStripItem Item(App app, string text)
    {
        return Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
    }
    // Runs the action while a timer hands each newly opened dialog to handle, then closes it; a
    // message box is handed over as its text.
    public static List<string> Dialogs(Action action, Action<Form> handle = null)
    {
        var seen = new List<string>();
        var before = Application.OpenForms.Cast<Form>().ToList();
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !before.Contains(f)).ToList())
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                seen.Add(text != null ? (string)text.GetValue(form) : form.Text);
                if (text == null && handle != null) handle(form);
                if (form.Visible) form.Close();
            }
        };
        timer.Start();
        try { action(); } finally { timer.Stop(); timer.Dispose(); }
        return seen;
    }
    public static T Control<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            if (c is T && match((T)c)) return (T)c;
            var inner = Control(c, match);
            if (inner != null) return inner;
        }
        return null;
    }
    public static void Run(string file, string arguments)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) p.WaitForExit();
    }
}
