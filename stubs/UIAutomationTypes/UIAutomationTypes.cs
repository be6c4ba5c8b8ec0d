// Stand-in for the framework's UIAutomationTypes, which Mono lacks: only the types that
// App.Capture uses, under the framework's names. Mono loads it from MONO_PATH (stubs/bin).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UIAutomationClient")]
namespace System.Windows.Automation
{
    public class AutomationPattern { internal AutomationPattern() { } }
}
namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint { Start = 0, End = 1 }
    public enum TextUnit { Character = 0 }
}
