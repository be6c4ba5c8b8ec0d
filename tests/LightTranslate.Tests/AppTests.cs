/*
 * Tests that run the tray app by constructing App directly and reading its private fields through
 * Support.Field. They click tray menu items by their captions and wait with Support.Until for
 * results that arrive later. Tests that wait for translations start with Support.Account, and the
 * rest start with Support.Fresh. Each test ends the app's message loop with ExitThread in finally,
 * except the pause test, which exits through the menu.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LightTranslate;
using Xunit;

// The tray app's jobs, driven through App as Program.Main starts it.
public class AppTests
{
    /// <summary>
    /// The popup is a private field of App, read by reflection.
    /// </summary>
    static Popup PopupOf(App app) { return Support.Field<Popup>(app, "popup"); }

    [Fact]
    public void StartShowsTrayMenuAndPolls()
    {
        Support.Fresh();
        var app = new App(false);
        try
        {
            Assert.True(Support.Field<NotifyIcon>(app, "tray").Visible);
            Assert.NotNull(Support.Item(app, "翻译剪贴板（Ctrl+Alt+Y）"));
            var timer = Support.Field<Timer>(app, "timer");
            Assert.True(timer.Enabled);
            // The selection is polled every 70 ms.
            Assert.Equal(70, timer.Interval);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void PauseStopsCaptureAndExitRemovesTray()
    {
        Support.Fresh();
        var app = new App(true);
        Support.Item(app, "暂停划词").PerformClick();
        Assert.True(Support.Field<bool>(app, "paused"));
        Assert.False(PopupOf(app).Visible);
        // No finally is needed here, because clicking the exit item is itself the end being
        // checked.
        Support.Item(app, "退出").PerformClick();
        Assert.False(Support.Field<NotifyIcon>(app, "tray").Visible);
        Assert.False(Support.Field<Timer>(app, "timer").Enabled);
    }

    [Fact]
    public void DemoShowsTheOfflineSample()
    {
        Support.Fresh();
        var app = new App(true);
        try
        {
            var popup = PopupOf(app);
            Assert.True(popup.Visible);
            // App(true) shows the same offline sample that UiPreview uses.
            Assert.Equal("磁场强度矢量 H 的切向分量是连续的。", popup.Target.Text);
            Assert.Contains("离线演示", popup.Status.Text);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void SelectingAWordHighlightsItsKnownPair()
    {
        Support.Fresh();
        var app = new App(true);
        try
        {
            var popup = PopupOf(app);
            // This selection matches the known pair exactly. Support.Until is needed because the
            // popup handles selections through BeginInvoke.
            popup.Target.Select(popup.Target.Text.IndexOf("切向"), 2);
            Assert.True(Support.Until(() => popup.Status.Text == "“Tangential” ↔ “切向”"));
            Assert.Equal("Tangential", popup.Source.SelectedText);
            Assert.Equal("切向", popup.Target.SelectedText);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void LiveExampleTranslatesAndTheServiceMatchesAPartialWord()
    {
        Support.Account();
        var app = new App(false, true);
        try
        {
            var popup = PopupOf(app);
            Assert.True(Support.Until(() => popup.Target.Text.StartsWith("切向分量")));
            // Four letters of "component" match no pair exactly. The status that names the whole
            // word must therefore come from the service's match, and Lookups returns to zero once
            // that reply is handled.
            popup.Source.Select(popup.Source.Text.IndexOf("component"), 4);
            Assert.True(Support.Until(() => popup.Status.Text == "“component” ↔ “分量”"));
            Assert.True(Support.Until(() => popup.Lookups == 0));
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void BubbleClickTranslatesTheSelection()
    {
        Support.Account();
        var app = new App(false);
        try
        {
            // The selection is set through reflection instead of a real capture.
            typeof(App).GetField("selection", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(app, new Selection { Text = "tangential component", Context = "The tangential component is continuous." });
            var bubble = Support.Field<Bubble>(app, "bubble");
            // The bubble's label is its only control. OnClick is protected, so it is invoked
            // through reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bubble.Controls[0], new object[] { EventArgs.Empty });
            var popup = PopupOf(app);
            Assert.True(popup.Visible);
            Assert.True(Support.Until(() => popup.Target.Text == "切向分量"));
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void PopupRunsAgainOpensSettingsAndEscHides()
    {
        Support.Account();
        var app = new App(true);
        try
        {
            var popup = PopupOf(app);
            popup.Run.PerformClick();
            Assert.True(Support.Until(() => popup.Target.Text.StartsWith("切向分量的磁场强度")));
            // Escape is held down through xdotool, and the keyup in finally keeps it from staying
            // pressed when the assertion fails.
            Support.Run("xdotool", "keydown Escape");
            try { Assert.True(Support.Until(() => !popup.Visible)); }
            finally { Support.Run("xdotool", "keyup Escape"); }
            popup.Show();
            var gear = Support.Control<Button>(popup, b => b.Text == "设置");
            var seen = Support.Dialogs(() => gear.PerformClick());
            // Opening settings shows exactly one dialog and hides the popup.
            Assert.Equal(new[] { "轻译联网版 0.7 · 账号与额度" }, seen);
            Assert.False(popup.Visible);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void ClipboardIsTranslatedAndAnEmptyOneExplained()
    {
        Support.Account();
        var app = new App(false);
        try
        {
            var item = Support.Item(app, "翻译剪贴板（Ctrl+Alt+Y）");
            Clipboard.Clear();
            // With an empty clipboard, the only result is this one message; no translation is
            // started.
            Assert.Equal(new[] { "请先选中文字并按 Ctrl+C，再按 Ctrl+Alt+Y。" }, Support.Dialogs(() => item.PerformClick()));
            Clipboard.SetText("magnetic field");
            item.PerformClick();
            Assert.True(Support.Until(() => PopupOf(app).Target.Text == "磁场"));
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void ClearCacheEmptiesCacheAndPopup()
    {
        Support.Fresh();
        var app = new App(true);
        try
        {
            // The entry is put with the current Epoch, so it is kept and the clear has something
            // to empty.
            CloudTransport.Cache.Put("key", "value", CloudTransport.Cache.Epoch);
            Support.Item(app, "立即清空缓存").PerformClick();
            Assert.Equal(0, CloudTransport.Cache.Count);
            Assert.False(PopupOf(app).Visible);
            Assert.Equal("", PopupOf(app).Source.Text);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void ExcludedAppsEditorSavesTheList()
    {
        Support.Fresh();
        var app = new App(false);
        try
        {
            Support.Dialogs(() => Support.Item(app, "不取词的应用…").PerformClick(), form =>
            {
                // NOTEPAD differs from notepad only in case, so the saved list drops it.
                Support.Control<TextBox>(form, t => t.Name == "list").Text = "KeePass\r\nnotepad\r\nNOTEPAD";
                Support.Control<Button>(form, b => b.Name == "save").PerformClick();
            });
            Assert.Equal(new[] { "KeePass", "notepad" }, Config.Load().ExcludedApps);
        }
        finally { app.ExitThread(); }
    }

    [Fact]
    public void ManualUpdateCheckAnnouncesTheNewerVersion()
    {
        Support.Fresh();
        var app = new App(false);
        try
        {
            Support.Item(app, "检查更新").PerformClick();
            // BalloonTipTitle can be null before any tip is shown, so it is replaced with "".
            Assert.True(Support.Until(() => (Support.Field<NotifyIcon>(app, "tray").BalloonTipTitle ?? "").Contains("有新版本 0.8")));
        }
        finally { app.ExitThread(); }
    }
}
