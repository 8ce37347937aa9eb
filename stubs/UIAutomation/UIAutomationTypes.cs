// Stand-in for Windows' UIAutomationTypes.dll (absent under Mono): only the types KeyReverse references.
// There is no accessibility tree here, so nothing ever carries these identifiers.
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation
{
    public class AutomationIdentifier
    {
        internal AutomationIdentifier() { }
    }

    public class AutomationProperty : AutomationIdentifier { internal AutomationProperty() { } }

    public class AutomationPattern : AutomationIdentifier { internal AutomationPattern() { } }

    public class ControlType : AutomationIdentifier
    {
        internal ControlType() { }
        public static readonly ControlType Edit = new ControlType();
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint { Start, End }

    public enum TextUnit { Character, Format, Word, Line, Paragraph, Page, Document }
}
