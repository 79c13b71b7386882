/*
 * Stand-in for the Windows UI Automation client (UIAutomationClient, UIAutomationTypes) and for the
 * application whose field has the focus, for running CaretContext under Mono on Linux. The focused
 * field is described in the file named by CARET_FIELD, one key=value a line (see the README):
 * process, foreground (the process of the window hosting it, default process), type (a ControlType
 * name, default Edit), password, enabled, readonly, text, selection ("start,end" or a caret offset;
 * default: the caret at the end of the text; "none" for no selection), value (the control value,
 * default the text) and patterns (any of Text, Value, GridItem; default Text,Value). Ranges are
 * offsets into that text and move, compare and read as UI Automation ranges do; only the members
 * CaretContext calls are here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Automation.Text;

namespace System.Windows.Automation {
  public class ElementNotAvailableException : SystemException { }

  public sealed class AutomationPattern { }

  public sealed class ControlType {
    public static readonly ControlType Edit = new ControlType(), Button = new ControlType(), CheckBox = new ControlType(),
      RadioButton = new ControlType(), Menu = new ControlType(), MenuBar = new ControlType(), MenuItem = new ControlType(),
      Hyperlink = new ControlType(), Tab = new ControlType(), TabItem = new ControlType(), List = new ControlType(),
      ListItem = new ControlType(), Tree = new ControlType(), TreeItem = new ControlType(), ToolBar = new ControlType();

    internal static ControlType Named(string name) {
      var field = typeof(ControlType).GetField(name);
      return field == null ? new ControlType() : (ControlType)field.GetValue(null);
    }
  }

  public sealed class AutomationElement {
    readonly Dictionary<string, string> description;
    readonly bool isField;
    AutomationElement(Dictionary<string, string> description, bool isField) { this.description = description; this.isField = isField; }

    static Dictionary<string, string> Describe() {
      var path = Environment.GetEnvironmentVariable("CARET_FIELD");
      if (path == null || !File.Exists(path)) return null;
      var description = new Dictionary<string, string> { ["type"] = "Edit", ["enabled"] = "1", ["patterns"] = "Text,Value" };
      foreach (var line in File.ReadAllLines(path)) {
        var split = line.IndexOf('=');
        if (split > 0) description[line.Substring(0, split)] = line.Substring(split + 1);
      }
      if (!description.ContainsKey("foreground")) description["foreground"] = description["process"];
      return description;
    }

    internal string Get(string key) { string value; return description.TryGetValue(key, out value) ? value : ""; }
    internal string Text => Get("text");
    int Process => int.Parse(Get(isField ? "process" : "foreground"));

    public static AutomationElement FocusedElement { get { var description = Describe(); return description == null ? null : new AutomationElement(description, true); } }

    /// <summary>The foreground window's handle, the one the user32 stand-in hands out.</summary>
    internal static readonly IntPtr ForegroundWindow = (IntPtr)0x10010;

    public static AutomationElement FromHandle(IntPtr window) {
      var description = Describe();
      if (description == null || window != ForegroundWindow) throw new ElementNotAvailableException();
      return new AutomationElement(description, false);
    }

    public AutomationElementInformation Current => new AutomationElementInformation {
      IsPassword = isField && Get("password") == "1", ProcessId = Process, ControlType = isField ? ControlType.Named(Get("type")) : null,
      HasKeyboardFocus = isField, IsEnabled = Get("enabled") == "1" };

    /// <summary>The window is {42, process}; the field inside it is {42, process, 1}.</summary>
    public int[] GetRuntimeId() => isField ? new[] { 42, Process, 1 } : new[] { 42, Process };

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
      var names = isField ? Get("patterns").Split(',') : new string[0];
      patternObject = null;
      if (pattern == TextPattern.Pattern && names.Contains("Text")) patternObject = new TextPattern(this);
      else if (pattern == ValuePattern.Pattern && names.Contains("Value")) patternObject = new ValuePattern(this);
      else if (pattern == GridItemPattern.Pattern && names.Contains("GridItem")) patternObject = new GridItemPattern();
      return patternObject != null;
    }
  }

  public struct AutomationElementInformation {
    public bool IsPassword { get; internal set; }
    public int ProcessId { get; internal set; }
    public ControlType ControlType { get; internal set; }
    public bool HasKeyboardFocus { get; internal set; }
    public bool IsEnabled { get; internal set; }
  }

  public class TextPattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern();
    readonly AutomationElement element;
    internal TextPattern(AutomationElement element) { this.element = element; }

    public TextPatternRange DocumentRange => new TextPatternRange(element, 0, element.Text.Length);

    public TextPatternRange[] GetSelection() {
      var selection = element.Get("selection");
      if (selection == "none") return new TextPatternRange[0];
      if (selection == "") return new[] { new TextPatternRange(element, element.Text.Length, element.Text.Length) };
      var ends = selection.Split(',').Select(int.Parse).ToArray();
      return new[] { new TextPatternRange(element, ends.Min(), ends.Max()) };
    }
  }

  public class ValuePattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern();
    readonly AutomationElement element;
    internal ValuePattern(AutomationElement element) { this.element = element; }
    public ValuePatternInformation Current => new ValuePatternInformation { Value = element.Get("value") == "" ? element.Text : element.Get("value"), IsReadOnly = element.Get("readonly") == "1" };
  }

  public struct ValuePatternInformation {
    public string Value { get; internal set; }
    public bool IsReadOnly { get; internal set; }
  }

  public class GridItemPattern { public static readonly AutomationPattern Pattern = new AutomationPattern(); }

  public sealed class TreeWalker {
    public static readonly TreeWalker RawViewWalker = new TreeWalker();
    /// <summary>The field's parent is the foreground window; the window is the root.</summary>
    public AutomationElement GetParent(AutomationElement element) =>
      element.GetRuntimeId().Length == 3 ? AutomationElement.FromHandle(AutomationElement.ForegroundWindow) : null;
  }

  public static class Automation {
    public static bool Compare(AutomationElement first, AutomationElement second) => first.GetRuntimeId().SequenceEqual(second.GetRuntimeId());
  }
}

namespace System.Windows.Automation.Text {
  public enum TextUnit { Character }

  public enum TextPatternRangeEndpoint { Start, End }

  /// <summary>Two offsets into the field's text; the start never passes the end.</summary>
  public class TextPatternRange {
    readonly AutomationElement element;
    int start, end;
    internal TextPatternRange(AutomationElement element, int start, int end) { this.element = element; this.start = start; this.end = end; }

    int this[TextPatternRangeEndpoint endpoint] => endpoint == TextPatternRangeEndpoint.Start ? start : end;

    /// <summary>Moving one endpoint past the other drags the other along, collapsing the range.</summary>
    void Set(TextPatternRangeEndpoint endpoint, int position) {
      if (endpoint == TextPatternRangeEndpoint.Start) { start = position; end = Math.Max(end, position); }
      else { end = position; start = Math.Min(start, position); }
    }

    public TextPatternRange Clone() => new TextPatternRange(element, start, end);

    public int CompareEndpoints(TextPatternRangeEndpoint endpoint, TextPatternRange target, TextPatternRangeEndpoint targetEndpoint) =>
      this[endpoint].CompareTo(target[targetEndpoint]);

    public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange target, TextPatternRangeEndpoint targetEndpoint) =>
      Set(endpoint, target[targetEndpoint]);

    /// <summary>Moves by characters within the document and returns how far it moved.</summary>
    public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) {
      var from = this[endpoint];
      var to = Math.Max(0, Math.Min(element.Text.Length, from + count));
      Set(endpoint, to);
      return to - from;
    }

    /// <summary>The text between the endpoints, at most maxLength characters (-1: all).</summary>
    public string GetText(int maxLength) {
      var text = element.Text;
      var from = Math.Min(start, text.Length);
      var length = Math.Min(end, text.Length) - from;
      return text.Substring(from, maxLength < 0 ? length : Math.Min(length, maxLength));
    }

    public AutomationElement GetEnclosingElement() => element;
  }
}
