// Stand-in for the framework's UIAutomationClient, which Mono lacks: only the members that
// App.Capture uses, under the framework's names. An element is an X window (through the user32
// stand-in); its TextPattern selection is the X PRIMARY selection while a window of the element's
// process owns it, read with xclip. Mono loads it from MONO_PATH (stubs/bin).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    static class Native
    {
        public struct POINT { public int X, Y; }
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT point);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] public static extern IntPtr PrimarySelectionOwner();
        public static int Pid(IntPtr window) { uint pid; GetWindowThreadProcessId(window, out pid); return (int)pid; }
    }

    public sealed class AutomationElement
    {
        readonly IntPtr window;
        AutomationElement(IntPtr window) { this.window = window; }
        static AutomationElement Of(IntPtr window) { return window == IntPtr.Zero ? null : new AutomationElement(window); }
        public static AutomationElement FromPoint(Point pt) { return Of(Native.WindowFromPoint(new Native.POINT { X = (int)pt.X, Y = (int)pt.Y })); }
        public static AutomationElement FocusedElement { get { return Of(Native.GetForegroundWindow()); } }
        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            return ReferenceEquals(left, right) || !ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.window == right.window;
        }
        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
        public override bool Equals(object obj) { return this == obj as AutomationElement; }
        public override int GetHashCode() { return window.GetHashCode(); }
        public AutomationElementInformation Current { get { return new AutomationElementInformation(Native.Pid(window)); } }
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Every element reports a TextPattern here, while UI Automation returns false for
            // elements that do not support it.
            patternObject = pattern == TextPattern.Pattern ? new TextPattern(Native.Pid(window)) : null;
            return patternObject != null;
        }
        public struct AutomationElementInformation
        {
            readonly int pid;
            internal AutomationElementInformation(int pid) { this.pid = pid; }
            /// <summary>
            /// IsPassword is always false in this stub, whereas UI Automation reports whether the
            /// element is a password field.
            /// </summary>
            public bool IsPassword { get { return false; } }
            public int ProcessId { get { return pid; } }
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker(), RawViewWalker = new TreeWalker();
        TreeWalker() { }
        /// <summary>
        /// GetParent always gives null here. UI Automation returns null only at the root of the
        /// tree.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) { return null; }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        readonly int pid;
        internal TextPattern(int pid) { this.pid = pid; }
        public TextPatternRange[] GetSelection()
        {
            if (pid == 0 || Native.Pid(Native.PrimarySelectionOwner()) != pid) return new TextPatternRange[0];
            var info = new ProcessStartInfo("xclip", "-o -selection primary") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var xclip = Process.Start(info))
            {
                string text = xclip.StandardOutput.ReadToEnd(); xclip.WaitForExit(2000);
                return text.Length == 0 ? new TextPatternRange[0] : new[] { new TextPatternRange(text) };
            }
        }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        readonly string text;
        internal TextPatternRange(string text) { this.text = text; }
        public string GetText(int maxLength) { return maxLength < 0 || text.Length <= maxLength ? text : text.Substring(0, maxLength); }
        public TextPatternRange Clone() { return new TextPatternRange(text); }
        // The PRIMARY selection carries no surrounding text, so the range cannot grow.
        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) { return 0; }
    }
}
