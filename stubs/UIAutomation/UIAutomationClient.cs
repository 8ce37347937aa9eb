// Stand-in for Windows' UIAutomationClient.dll (absent under Mono): only the members KeyReverse references.
// No accessibility tree: FocusedElement is null, so the rest is never reached and answers neutrally.
using System.Reflection;
using System.Windows.Automation.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        AutomationElement() { }

        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty();

        /// <summary>
        /// Always null here, whereas UI Automation returns the element that has keyboard focus.
        /// </summary>
        public static AutomationElement FocusedElement { get { return null; } }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(); } }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public object GetCurrentPropertyValue(AutomationProperty property, bool ignoreDefaultValue) { return null; }

        public static bool operator ==(AutomationElement left, AutomationElement right) { return ReferenceEquals(left, right); }
        public static bool operator !=(AutomationElement left, AutomationElement right) { return !ReferenceEquals(left, right); }
        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
        public override int GetHashCode() { return 0; }

        public struct AutomationElementInformation
        {
            /// <summary>
            /// Always false in this stub, while UI Automation reports whether the element is a
            /// password field.
            /// </summary>
            public bool IsPassword { get { return false; } }
            public string ClassName { get { return ""; } }
            public string AutomationId { get { return ""; } }
            public ControlType ControlType { get { return null; } }
            public string Name { get { return ""; } }
            public int ProcessId { get { return 0; } }
        }
    }

    public class TextPattern
    {
        TextPattern() { }

        public static readonly AutomationPattern Pattern = new AutomationPattern();

        public TextPatternRange[] GetSelection() { return new TextPatternRange[0]; }

        public TextPatternRange DocumentRange { get { return new TextPatternRange(); } }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        internal TextPatternRange() { }

        public TextPatternRange Clone() { return new TextPatternRange(); }

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint) { }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) { return 0; }

        public int CompareEndpoints(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint) { return 0; }

        /// <summary>
        /// Always empty here; the real range returns its text up to maxLength.
        /// </summary>
        public string GetText(int maxLength) { return ""; }

        public Rect[] GetBoundingRectangles() { return new Rect[0]; }
    }
}
