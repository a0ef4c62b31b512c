/*
 * Launches the selected version, letting typed search text choose the combo box item first when
 * the user has not picked from the list. The item's flags then route it to one of four launch
 * paths, and the first matching flag wins.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using App.Strings;

namespace AllaRo;

public partial class MainWindow : Window
{
    private async Task LaunchSelectedVersionAsync()
    {
        var searchText = VersionSearchBox is not null
            ? (VersionSearchBox.Text ?? string.Empty).Trim()
            : string.Empty;

        // If no version matches the text, the current selection is kept.
        if (!string.IsNullOrWhiteSpace(searchText) && !userPickedVersionFromList)
        {
            var matchingVersion = FindPreferredVersion(launcherVersions, searchText);
            if (matchingVersion is not null)
            {
                // Cleared in finally so an exception cannot leave the flag set.
                isApplyingVersionFilter = true;
                try
                {
                    VersionComboBox.SelectedItem = matchingVersion;
                }
                finally
                {
                    isApplyingVersionFilter = false;
                }
            }
        }

        var selectedVersion = VersionComboBox.SelectedItem as LauncherVersionItem;
        if (selectedVersion is null)
        {
            ShowErrorMessage(StringTable.NoVersionSelectedText());
            return;
        }

        if (selectedVersion.IsGarleRenClient)
        {
            await LaunchGarleRenClientAsync();
            return;
        }

        if (selectedVersion.IsOptiFine)
        {
            await LaunchOptiFineAsync(selectedVersion);
            return;
        }

        if (selectedVersion.IsRemoteProfile)
        {
            await LaunchRemoteProfileAsync(selectedVersion);
            return;
        }

        // Only the vanilla path reaches the session tracking below, because the other branches
        // return first.
        await LaunchVanillaVersionAsync(selectedVersion);

        // Errors from scheduling EndSessionTracking are swallowed after the launch has already
        // run.
        try
        {
            RunOnUiThread(EndSessionTracking);
        }
        catch
        {
        }
    }
}
