// Stand-in for Plugins.Common, the host's shared plug-in helpers: a path of automation rules
// walked down a window's element tree.
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

public class AutomationNodeRule
{
    public AutomationNodeRule(ControlType controlType, string name)
    {
        ControlType = controlType;
        Name = name;
    }

    public ControlType ControlType { get; }
    /// <summary>Null matches any name.</summary>
    public string Name { get; }

    public bool Matches(AutomationElement element) =>
        element.ControlType == ControlType && (Name == null || element.Name == Name);
}

public class AutomationPath
{
    private readonly AutomationNodeRule[] _rules;
    private readonly ILogger _logger;
    private readonly bool _log;

    public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool log)
    {
        _rules = rules;
        _logger = logger;
        _log = log;
    }

    /// <summary>
    /// Walks down one matching child per rule, in order, and gives the text of the last element
    /// reached, or null when the path is not in the window.
    /// </summary>
    public string GetTextValue(IntPtr windowHandle)
    {
        var element = AutomationElement.FromHandle(windowHandle);
        foreach (var rule in _rules)
        {
            element = element?.Children.FirstOrDefault(rule.Matches);
            if (element == null)
            {
                if (_log)
                    _logger.LogInformation("No {ControlType} element named {Name} on the path", rule.ControlType.ProgrammaticName, rule.Name);
                return null;
            }
        }

        return element?.Value;
    }
}
