/*
 * Code-behind for a WPF view control whose constructor only calls InitializeComponent, which loads
 * the paired XAML markup.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Main.Views;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
