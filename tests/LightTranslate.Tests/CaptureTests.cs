/*
 * Checks selection capture end to end on a live X display: an xterm prints a known sentence,
 * xdotool drags across it, and the App must show its bubble holding that text. Once the tray
 * toggle adds xterm to the excluded programs, the same drag must leave the bubble hidden.
 */
using System.Diagnostics;
using System.Threading;
using LightTranslate;
using Xunit;

// A drag over text in another program (an xterm) as the user makes it, with xdotool.
public class CaptureTests
{
    static void Drag()
    {
        // The drag runs along row 112, which lies inside the xterm that the test places at 20,100.
        Process.Start("xdotool", "mousemove 30 112 mousedown 1 sleep 0.3 mousemove 250 112 sleep 0.3 mouseup 1");
    }

    [Fact]
    public void DragShowsTheBubbleUnlessTheProgramIsExcluded()
    {
        Support.Fresh();
        var xterm = Process.Start("xterm", "-geometry 80x10+20+100 -e bash -c 'echo The tangential component is continuous; sleep 60'");
        Support.Run("timeout", "10 xdotool search --sync --onlyvisible --class xterm");
        Thread.Sleep(500);
        var app = new App(false);
        try
        {
            var bubble = Support.Field<Bubble>(app, "bubble");
            Drag();
            Assert.True(Support.Until(() => bubble.Visible));
            Assert.Contains("tangential", Support.Field<Selection>(app, "selection").Text);
            bubble.Hide();
            Support.Field<System.Windows.Forms.ToolStripMenuItem>(app, "appToggle").PerformClick();
            Assert.Contains("xterm", Config.Load().ExcludedApps);
            Drag();
            // Only 3 seconds are allowed here, because a passing run has to wait out the full
            // time.
            Assert.False(Support.Until(() => bubble.Visible, 3000));
        }
        finally { app.ExitThread(); xterm.Kill(); }
    }
}
