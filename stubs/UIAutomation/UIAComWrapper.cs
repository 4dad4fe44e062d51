// Stand-in for UIAComWrapper, the wrapper over the operating system's UI Automation: no real
// windows are read here; the caller (a test) registers an element tree for a window handle.
using System.Collections.Concurrent;

namespace UIAComWrapper;

public sealed class ControlType
{
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType Custom = new("Custom");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType Edit = new("Edit");

    private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

    public string ProgrammaticName { get; }
}

public class AutomationElement
{
    private static readonly ConcurrentDictionary<IntPtr, AutomationElement> Windows = new();

    public AutomationElement(ControlType controlType, string name, string value = null, params AutomationElement[] children)
    {
        ControlType = controlType;
        Name = name;
        Value = value;
        Children = children;
    }

    public ControlType ControlType { get; }
    public string Name { get; }
    /// <summary>The text the element's value pattern gives, such as an edit control's content.</summary>
    public string Value { get; }
    public IReadOnlyList<AutomationElement> Children { get; }

    public static void RegisterWindow(IntPtr windowHandle, AutomationElement root) => Windows[windowHandle] = root;

    /// <summary>The element of a window, or null when the handle names no window.</summary>
    public static AutomationElement FromHandle(IntPtr windowHandle) => Windows.TryGetValue(windowHandle, out var root) ? root : null;
}
