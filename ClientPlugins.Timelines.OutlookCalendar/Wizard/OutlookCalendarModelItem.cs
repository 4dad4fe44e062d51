/*
 * Row model for the wizard's calendar list: pairs a calendar folder with its checkbox state and
 * raises PropertyChanged only when a value actually changes, so bound controls refresh.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem: INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public bool IsChecked 
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;

            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            // The comparison is by reference, so assigning a different but equal folder object
            // still raises the event.
            if (ReferenceEquals(_outlookCalendarFolder, value))
            {
                return;
            }

            _outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    [SuppressMessage("ReSharper", "VirtualMemberNeverOverridden.Global")]
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starts with an empty handler, so OnPropertyChanged can invoke the event without a null check
    /// even when no one has subscribed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };
}
