namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// The part's texts, named by the wizard view's alias; the timeline's settings are stored under
/// their own keys, not under these texts.
/// </summary>
public static class AppLanguage
{
}
