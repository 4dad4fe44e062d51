/*
 * Code-behind for the view that adds an Outlook calendar timeline; its constructor only loads the
 * XAML-defined layout.
 */
using Finkit.ManicTime.Client.Wizard;
using JetBrains.Annotations;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Markup;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
