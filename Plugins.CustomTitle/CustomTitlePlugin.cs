/*
 * Turns on custom-title tracking from the "customTitle.isEnabled" setting and keeps the jump-list
 * retriever's flag in step as the setting changes. It also makes sure a local rules file exists,
 * seeding it from the template if absent. It then lets a rules file from the data directory
 * replace the local one when the local file is missing or is still the unchanged template. On a
 * first run this order matters: the template is written, and then a server file replaces it.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    private readonly IDisposable _subscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

        // The subscription covers later changes; the explicit call below applies the current
        // snapshot once at startup.
        _subscription = appSettings.SafeSubscribe(OnSettingsChanged);

        var snapshot = appSettings.GetSnapshot();
        OnSettingsChanged(snapshot);
        // Writing the template before checking server rules means a fresh local file equals the
        // template, so the server file can still take its place.
        WriteResourceFile(_customTitleRetreiver.GetLocalRulesFilePath());

        var serverRulesFile = Path.Combine(snapshot.DataDir(), "customTitleRules.json");
        TakeUpdatedServerRules(serverRulesFile, _customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void OnSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing or null setting becomes false through GetValueOrDefault, leaving the retriever
        // disabled.
        var isEnabled = snapshot.Get<bool?>("customTitle.isEnabled");
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
    }

    private static void TakeUpdatedServerRules(string serverRulesFile, string localRulesFile)
    {
        try
        {
            if (!File.Exists(serverRulesFile))
                return;

            var serverRules = File.ReadAllText(serverRulesFile);
            // A server file identical to the template adds nothing, so it is deleted instead of
            // being moved.
            if (serverRules == Resource.RuleTemplate)
            {
                File.Delete(serverRulesFile);
                return;
            }

            // This is reached only if the template could not be written earlier.
            if (!File.Exists(localRulesFile))
            {
                SafeCreateDirectory(localRulesFile);
                File.Move(serverRulesFile, localRulesFile);
                return;
            }

            var localRules = File.ReadAllText(localRulesFile);
            // Local rules that differ from the template are kept, and the server file stays where
            // it is.
            if (localRules == Resource.RuleTemplate)
            {
                File.Delete(localRulesFile);
                // File.Move without an overwrite flag throws if the destination exists, so the
                // local file must be deleted first.
                File.Move(serverRulesFile, localRulesFile);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private void WriteResourceFile(string resourceFile)
    {
        try
        {
            if (File.Exists(resourceFile))
                return;

            SafeCreateDirectory(resourceFile);
            File.WriteAllText(resourceFile, Resource.RuleTemplate);
            ApplicationLog.WriteInfo("CustomTitle: Saving {0}", resourceFile);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void SafeCreateDirectory(string resourceFile)
    {
        var parentDirectory = Path.GetDirectoryName(resourceFile);
        // GetDirectoryName returns null for a root path, and that case is skipped.
        if (parentDirectory != null && !Directory.Exists(parentDirectory))
            Directory.CreateDirectory(parentDirectory);
    }

    public void Dispose()
    {
        // Only the title retriever is disposed here; the jump-list retriever is not.
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
