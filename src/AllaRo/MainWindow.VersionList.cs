/*
 * Keeps the version combo box in step with the master list allLauncherVersions. Filter, search and
 * dropdown events rebuild the visible list launcherVersions, order it so each plain version is
 * followed by its OptiFine and remote-profile entries, rebind the combo box and choose a
 * selection. Install state comes from a disk scan into three in-memory sets, and the scan is
 * reused for 3 seconds. While code changes the selection, isApplyingVersionFilter is set so the
 * selection handler does not count the change as a user pick. Version manifest fetching with a
 * cache file, role text styling, play-time persistence and a throttled, size-rotated log file live
 * here too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Strings;
using AllaRo;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns loosely typed entries, each read through AsDictionary, into RemoteProfileFile
        /// records. An entry is kept only when its url is non-blank and accepted by
        /// IsTrustedHttpsUrl, and its path ends in ".jar". A null list gives an empty result rather
        /// than an exception.
        /// </summary>
        private List<RemoteProfileFile> ParseRemoteMods(List<object> entries)
        {
            List<RemoteProfileFile> files = new List<RemoteProfileFile>();
            foreach (object entry in entries ?? new List<object>())
            {
                Dictionary<string, object> map = AsDictionary(entry);
                string url = GetStringValue(map, "url");
                string path = GetStringValue(map, "path");
                if (!string.IsNullOrWhiteSpace(url) && IsTrustedHttpsUrl(url))
                {
                    // With no path given, the file name comes from the URL's path, which excludes
                    // the query string; a URL whose path is /mods/a.jar yields "a.jar".
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        try
                        {
                            path = Path.GetFileName(new Uri(url).AbsolutePath);
                        }
                        catch
                        {
                            // A malformed URL makes the Uri constructor throw; the null path then
                            // drops the entry at the .jar check below.
                            path = null;
                        }
                    }

                    // The ".jar" test ignores case. Only the file name goes through
                    // SanitizeFileName; sha1, sha256 and size are copied from the map unchanged.
                    if (!string.IsNullOrWhiteSpace(path) && path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                    {
                        files.Add(new RemoteProfileFile
                        {
                            Url = url,
                            FileName = SanitizeFileName(path),
                            Sha1 = GetStringValue(map, "sha1"),
                            Sha256 = GetStringValue(map, "sha256"),
                            Size = GetLongValue(map, "size")
                        });
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Remembers the last non-null choice and logs it. The user-pick flag changes only when the
        /// change did not come from code that sets isApplyingVersionFilter.
        /// </summary>
        private void OnVersionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LauncherVersionItem selected = VersionComboBox.SelectedItem as LauncherVersionItem;
            if (selected != null)
            {
                lastValidSelectedVersion = selected;
                AppendLauncherLog(string.Format("Surum secildi: {0} / Yuklu: {1} / Tip: {2}", selected.DisplayName, selected.IsInstalled, selected.Type));
            }

            // Rebinding and SelectVersion run with the flag set, so their selection changes leave
            // userPickedVersionFromList as it was.
            if (!isApplyingVersionFilter)
            {
                userPickedVersionFromList = selected != null;
            }
        }

        /// <summary>
        /// Clears the user-pick flag and refilters with no preferred item, so SelectVersion falls
        /// back to the search match, then the client item, then the first entry.
        /// </summary>
        private void OnVersionSelectionReset(object sender, SelectionChangedEventArgs e)
        {
            userPickedVersionFromList = false;
            ApplyVersionFilter(null);
        }

        /// <summary>
        /// Stores the search text, or an empty string when the box or its Text is null, and
        /// refilters on every change; typing cancels any earlier pick.
        /// </summary>
        private void OnVersionSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            lastVersionSearchText = VersionSearchBox == null ? string.Empty : (VersionSearchBox.Text ?? string.Empty);
            userPickedVersionFromList = false;
            ApplyVersionFilter(null);
        }

        /// <summary>
        /// The restore flag is consumed once: the first close after a restore is ignored and the
        /// flag cleared. If ItemsSource has been cleared, the list is rebound without reopening;
        /// otherwise only the count text is refreshed.
        /// </summary>
        private void OnVersionDropDownClosed(object sender, EventArgs e)
        {
            if (isRestoringVersionDropDown)
            {
                isRestoringVersionDropDown = false;
                return;
            }

            if (VersionComboBox.ItemsSource == null)
            {
                RebuildVersionItems(false);
                return;
            }

            UpdateVersionCountText();
        }

        /// <summary>
        /// Rebuilds the visible list from the master list using both the type filter and the search
        /// text, then reselects with preferredSelection first. With no filter selected the name
        /// "Tümü" is used, which reaches the default case of MatchesVersionFilter and passes every
        /// item.
        /// </summary>
        private void ApplyVersionFilter(LauncherVersionItem preferredSelection)
        {
            if (VersionComboBox == null)
            {
                return;
            }

            string filterName = (VersionFilterComboBox == null || VersionFilterComboBox.SelectedItem == null) ? "Tümü" : VersionFilterComboBox.SelectedItem.ToString();
            string searchText = (VersionSearchBox == null ? string.Empty : VersionSearchBox.Text ?? string.Empty).Trim();

            List<LauncherVersionItem> matches = new List<LauncherVersionItem>();
            foreach (LauncherVersionItem item in allLauncherVersions)
            {
                if (MatchesVersionFilter(item, filterName) && MatchesSearchText(item, searchText))
                {
                    matches.Add(item);
                }
            }

            // launcherVersions is cleared and refilled in place, not reassigned, because other
            // methods read the same list.
            launcherVersions.Clear();
            launcherVersions.AddRange(OrderVersionItems(matches));

            // Empty result: the empty list is bound, the dropdown closed and the selection cleared
            // under the flag, so OnVersionSelectionChanged records no user pick. The count text
            // tells an empty filter apart from a search with no hits.
            if (launcherVersions.Count == 0)
            {
                RebuildVersionItems(false);
                VersionComboBox.IsDropDownOpen = false;
                isApplyingVersionFilter = true;
                try
                {
                    VersionComboBox.SelectedItem = null;
                }
                finally
                {
                    isApplyingVersionFilter = false;
                }

                VersionCountText.Text = string.IsNullOrWhiteSpace(searchText) ? "Gösterilecek sürüm yok" : "Arama sonucu yok";
                return;
            }

            // Rebinding comes first so SelectedItem is set against the new ItemsSource; the count
            // text is updated last.
            RebuildVersionItems(false);
            SelectVersion(preferredSelection, searchText);
            UpdateVersionCountText();
        }

        /// <summary>
        /// Works like ApplyVersionFilter but ignores the search text and prefers the client item
        /// when it selects. Because the search text passed on is empty, SelectVersion never calls
        /// FindPreferredVersion from here. reopenDropDown is handed to RebuildVersionItems.
        /// </summary>
        private void RefreshVersionList(bool reopenDropDown)
        {
            if (VersionComboBox == null)
            {
                return;
            }

            LauncherVersionItem clientItem = allLauncherVersions.FirstOrDefault(item => item != null && item.IsGarleRenClient);
            string filterName = GetSelectedFilterName();

            List<LauncherVersionItem> matches = new List<LauncherVersionItem>();
            foreach (LauncherVersionItem item in allLauncherVersions)
            {
                if (MatchesVersionFilter(item, filterName))
                {
                    matches.Add(item);
                }
            }

            launcherVersions.Clear();
            launcherVersions.AddRange(OrderVersionItems(matches));

            // Here the rebind happens before the empty check, so an empty result is still bound to
            // the combo box.
            RebuildVersionItems(reopenDropDown);

            if (launcherVersions.Count == 0)
            {
                isApplyingVersionFilter = true;
                try
                {
                    VersionComboBox.SelectedItem = null;
                }
                finally
                {
                    isApplyingVersionFilter = false;
                }

                VersionCountText.Text = "Gösterilecek sürüm yok";
                return;
            }

            SelectVersion(clientItem, string.Empty);
            UpdateVersionCountText();
        }

        /// <summary>
        /// Refreshes install flags and rebinds the combo box to a copy of launcherVersions. The
        /// flag covers the whole body because clearing ItemsSource can raise SelectionChanged with
        /// a null item.
        /// </summary>
        private void RebuildVersionItems(bool reopenDropDown = false)
        {
            isApplyingVersionFilter = true;
            try
            {
                SyncVersionInstallState();
                bool wasOpen = VersionComboBox.IsDropDownOpen;
                // Reopens only when the dropdown was open or the caller asked, and there is
                // something to show; with wasOpen false, reopenDropDown true and zero items it
                // stays closed.
                bool shouldReopen = (wasOpen || reopenDropDown) && launcherVersions.Count > 0;
                if (wasOpen)
                {
                    VersionComboBox.IsDropDownOpen = false;
                }

                // Setting null before the new source makes the control drop its old items. ToList
                // gives it a snapshot, so later Clear and AddRange calls on launcherVersions do
                // not change the bound collection.
                VersionComboBox.ItemsSource = null;
                VersionComboBox.ItemsSource = launcherVersions.ToList();
                VersionComboBox.Items.Refresh();

                if (shouldReopen)
                {
                    // Reopening is queued on the dispatcher rather than done inline, so it runs
                    // after the current handler has finished.
                    Dispatcher.BeginInvoke(new Action(OpenVersionDropDown));
                }
            }
            finally
            {
                isApplyingVersionFilter = false;
            }
        }

        /// <summary>
        /// Always rescans the disk, ignoring the 3-second reuse window, then updates flags on the
        /// visible list, or on the master list when the visible one is empty.
        /// </summary>
        private void SyncVersionInstallState()
        {
            ScanInstalledVersions();
            UpdateInstalledFlags(launcherVersions.Count > 0 ? launcherVersions : allLauncherVersions);
        }

        /// <summary>
        /// Sets each item's IsInstalled from the sets of the last scan; a null sequence is ignored.
        /// </summary>
        private void UpdateInstalledFlags(IEnumerable<LauncherVersionItem> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (LauncherVersionItem item in items)
            {
                item.IsInstalled = CheckVersionInstalled(item);
            }
        }

        /// <summary>
        /// Entry point for callers outside the scan cycle; it rescans only when the last scan is
        /// more than 3 seconds old.
        /// </summary>
        private bool IsInstalledVersion(LauncherVersionItem item)
        {
            RefreshInstalledStateIfStale();
            return CheckVersionInstalled(item);
        }

        /// <summary>
        /// Reads only the in-memory sets, never the disk. The client item always counts as
        /// installed. An OptiFine item needs its sanitized jar name in the OptiFine set and its
        /// base vanilla version installed. A remote profile needs its own json id and its base
        /// vanilla version. Any other item needs its Id in the vanilla set. An OptiFine item based
        /// on "1.20.1" whose jar is present gives false when 1.20.1 itself is not installed.
        /// </summary>
        private bool CheckVersionInstalled(LauncherVersionItem item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.IsGarleRenClient)
            {
                return true;
            }

            if (item.IsOptiFine)
            {
                string fileName = string.IsNullOrWhiteSpace(item.OptiFineFileName) ? string.Empty : SanitizeFileName(item.OptiFineFileName);
                return !string.IsNullOrWhiteSpace(fileName)
                    && installedOptiFineFileNames.Contains(fileName)
                    && HasInstalledVanillaVersion(item.BaseVersionId);
            }

            if (item.IsRemoteProfile)
            {
                return installedVersionJsonIds.Contains(item.Id) && HasInstalledVanillaVersion(item.BaseVersionId);
            }

            return HasInstalledVanillaVersion(item.Id);
        }

        /// <summary>
        /// Same membership test as HasInstalledVanillaVersion, after a rescan if the 3-second
        /// window has passed.
        /// </summary>
        private bool IsVanillaVersionInstalled(string versionId)
        {
            RefreshInstalledStateIfStale();
            return HasInstalledVanillaVersion(versionId);
        }

        /// <summary>
        /// A blank id is never installed; anything else is a set lookup.
        /// </summary>
        private bool HasInstalledVanillaVersion(string versionId)
        {
            if (string.IsNullOrWhiteSpace(versionId))
            {
                return false;
            }

            return installedVanillaVersionIds.Contains(versionId);
        }

        /// <summary>
        /// Within 3 seconds of the last scan the cached sets are reused. The timestamp is written
        /// even after a failed scan, so a failure is not retried inside the window either.
        /// </summary>
        private void RefreshInstalledStateIfStale()
        {
            if (DateTime.UtcNow - installedVersionStateCacheUtc < TimeSpan.FromSeconds(3))
            {
                return;
            }

            ScanInstalledVersions();
        }

        /// <summary>
        /// Clears all three sets and fills them again. A folder counts as having a profile when
        /// versions/id/id.json is over 16 bytes. It counts as vanilla when id.jar is over 1024
        /// bytes and the json test passed too. OptiFine jars over 1024 bytes in
        /// optifineFolder/versions are recorded by file name.
        /// </summary>
        private void ScanInstalledVersions()
        {
            installedVanillaVersionIds.Clear();
            installedVersionJsonIds.Clear();
            installedOptiFineFileNames.Clear();

            try
            {
                if (Directory.Exists(vanillaVersionsFolder))
                {
                    foreach (string versionFolder in Directory.GetDirectories(vanillaVersionsFolder))
                    {
                        string versionId = Path.GetFileName(versionFolder);
                        if (string.IsNullOrWhiteSpace(versionId))
                        {
                            continue;
                        }

                        if (IsFileLargerThan(Path.Combine(versionFolder, versionId + ".json"), 16))
                        {
                            installedVersionJsonIds.Add(versionId);
                        }

                        // The json test must come first because this check reads its result. A
                        // folder with a 2 KB jar and a 10-byte json ends up in neither set.
                        if (IsFileLargerThan(Path.Combine(versionFolder, versionId + ".jar"), 1024) && installedVersionJsonIds.Contains(versionId))
                        {
                            installedVanillaVersionIds.Add(versionId);
                        }
                    }
                }

                string optiFineVersionsFolder = Path.Combine(optifineFolder, "versions");
                if (Directory.Exists(optiFineVersionsFolder))
                {
                    foreach (string jarPath in Directory.GetFiles(optiFineVersionsFolder, "*.jar"))
                    {
                        if (IsFileLargerThan(jarPath, 1024))
                        {
                            installedOptiFineFileNames.Add(Path.GetFileName(jarPath));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An I/O error ends the scan early; the sets keep whatever was added before it,
                // and the error is logged.
                AppendLauncherLog("Sürüm tespiti hatası: " + ex.Message);
            }

            installedVersionStateCacheUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// The comparison is strict, so a file of exactly minimumBytes gives false. Any exception,
        /// such as denied access or an invalid path, also gives false.
        /// </summary>
        private bool IsFileLargerThan(string path, long minimumBytes)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path) && new FileInfo(path).Length > minimumBytes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same size test, with MinProtectedClientBytes as the threshold.
        /// </summary>
        private bool IsProtectedClientFile(string path)
        {
            return IsFileLargerThan(path, MinProtectedClientBytes);
        }

        /// <summary>
        /// Uses the same default as ApplyVersionFilter: "Tümü" when nothing is selected, which
        /// matches every item.
        /// </summary>
        private string GetSelectedFilterName()
        {
            if (VersionFilterComboBox == null || VersionFilterComboBox.SelectedItem == null)
            {
                return "Tümü";
            }

            return VersionFilterComboBox.SelectedItem.ToString();
        }

        /// <summary>
        /// Tries, in order: an item with the same Id as preferredSelection (compared by Id, not by
        /// reference), FindPreferredVersion on the search text, the first client item, then the
        /// first entry. With an empty list every step is null and the selection is cleared. The
        /// flag is set so the change is not taken for a user pick.
        /// </summary>
        private void SelectVersion(LauncherVersionItem preferredSelection, string searchText)
        {
            LauncherVersionItem match = null;
            if (preferredSelection != null)
            {
                match = launcherVersions.FirstOrDefault(item => item != null && item.Id == preferredSelection.Id);
            }

            if (match == null && !string.IsNullOrWhiteSpace(searchText))
            {
                match = FindPreferredVersion(launcherVersions, searchText);
            }

            isApplyingVersionFilter = true;
            try
            {
                VersionComboBox.SelectedItem = match ??
                    launcherVersions.FirstOrDefault(item => item != null && item.IsGarleRenClient) ??
                    launcherVersions.FirstOrDefault();
            }
            finally
            {
                isApplyingVersionFilter = false;
            }
        }

        /// <summary>
        /// The "GarleRen" filter with no remote profiles in the master list shows the
        /// no-compatible-version text. Otherwise a master count of 0 or 1, such as just the client
        /// item, shows the same text; 12 visible of 40 shows "12 / 40 Sürüm".
        /// </summary>
        private void UpdateVersionCountText()
        {
            if (GetSelectedFilterName().Equals("GarleRen", StringComparison.OrdinalIgnoreCase) &&
                !allLauncherVersions.Any(item => item != null && item.IsRemoteProfile))
            {
                VersionCountText.Text = "Yüklü uyumlu sürüm yok";
                return;
            }

            VersionCountText.Text = allLauncherVersions.Count <= 1
                ? "Yüklü uyumlu sürüm yok"
                : string.Format("{0} / {1} Sürüm", launcherVersions.Count, allLauncherVersions.Count);
        }

        /// <summary>
        /// Builds the display order. Client items come first. Each plain version follows in input
        /// order, directly followed by the OptiFine items, then the remote profiles, whose
        /// BaseVersionId matches its Id ignoring case. Groups whose base is not in the list go at
        /// the end. Null entries are dropped. Input [profile(base 1.20.1), 1.20.1, OptiFine(base
        /// 1.20.1), client] becomes [client, 1.20.1, OptiFine, profile].
        /// </summary>
        private List<LauncherVersionItem> OrderVersionItems(List<LauncherVersionItem> items)
        {
            List<LauncherVersionItem> ordered = new List<LauncherVersionItem>();
            if (items == null || items.Count == 0)
            {
                return ordered;
            }

            ordered.AddRange(items.Where(item => item != null && item.IsGarleRenClient));

            // A null BaseVersionId is grouped under the empty key, so those items fall into the
            // leftovers unless a plain item has an empty Id.
            Dictionary<string, List<LauncherVersionItem>> optiFineByBase = items
                .Where(item => item != null && item.IsOptiFine)
                .GroupBy(item => item.BaseVersionId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            Dictionary<string, List<LauncherVersionItem>> profilesByBase = items
                .Where(item => item != null && item.IsRemoteProfile)
                .GroupBy(item => item.BaseVersionId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (LauncherVersionItem item in items.Where(candidate => candidate != null && !candidate.IsGarleRenClient && !candidate.IsOptiFine && !candidate.IsRemoteProfile))
            {
                ordered.Add(item);

                List<LauncherVersionItem> optiFineItems;
                if (optiFineByBase.TryGetValue(item.Id, out optiFineItems))
                {
                    ordered.AddRange(optiFineItems);
                    // Removing a matched group keeps the leftover loops from emitting it again,
                    // and stops a second plain item with the same Id from pulling the group in
                    // twice.
                    optiFineByBase.Remove(item.Id);
                }

                List<LauncherVersionItem> profileItems;
                if (profilesByBase.TryGetValue(item.Id, out profileItems))
                {
                    ordered.AddRange(profileItems);
                    profilesByBase.Remove(item.Id);
                }
            }

            // Leftover OptiFine groups come before leftover profile groups; within each kind the
            // order is the dictionary's enumeration order.
            foreach (List<LauncherVersionItem> remainingOptiFine in optiFineByBase.Values)
            {
                ordered.AddRange(remainingOptiFine);
            }

            foreach (List<LauncherVersionItem> remainingProfiles in profilesByBase.Values)
            {
                ordered.AddRange(remainingProfiles);
            }

            return ordered;
        }

        /// <summary>
        /// The client item passes every filter. Filter names are compared exactly,
        /// case-sensitively, to the combo box strings, and unknown names pass everything. "Release"
        /// also admits OptiFine items whatever their Type. "Kurulu" reads the IsInstalled value
        /// last written by UpdateInstalledFlags.
        /// </summary>
        private bool MatchesVersionFilter(LauncherVersionItem item, string filterName)
        {
            if (item == null)
            {
                return false;
            }

            if (item.IsGarleRenClient)
            {
                return true;
            }

            string type = item.Type ?? string.Empty;

            switch (filterName)
            {
                case "Kurulu":
                    return item.IsInstalled;
                case "Release":
                    return item.IsOptiFine || type.Equals("release", StringComparison.OrdinalIgnoreCase);
                case "OptiFine":
                    return item.IsOptiFine;
                case "GarleRen":
                    return item.IsRemoteProfile;
                case "Snapshot":
                    return type.Equals("snapshot", StringComparison.OrdinalIgnoreCase);
                case "Diğer":
                    return type.Equals("old_beta", StringComparison.OrdinalIgnoreCase)
                        || type.Equals("old_alpha", StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Every search term must appear as a substring of the normalized join of seven item
        /// fields, so terms combine as AND. Null fields join as empty text. Searching "release
        /// 1.20" matches an item with Id "1.20.1" and TypeLabel "Release", because both terms occur
        /// in the joined text.
        /// </summary>
        private bool MatchesSearchText(LauncherVersionItem item, string searchText)
        {
            if (item == null)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            // The search text is normalized the same way as the item fields, so letter folding and
            // the alpha/beta mapping apply to both sides.
            string[] terms = NormalizeSearchText(searchText).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0)
            {
                return true;
            }

            string haystack = NormalizeSearchText(string.Join(" ", new[]
            {
                item.Id,
                item.DisplayName,
                item.Type,
                item.TypeLabel,
                item.SecondaryText,
                item.BaseVersionId,
                item.OptiFineFileName
            }));
            foreach (string term in terms)
            {
                if (!haystack.Contains(term))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test that is false for blank text.
        /// </summary>
        private bool ContainsIgnoreCase(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lowercases with invariant rules and folds Turkish letters to ASCII. It maps "alpha",
        /// "beta" and "b1." to the marker "1.0" that FindPreferredVersion looks for, and collapses
        /// runs of whitespace to one space. "Beta  1.7" becomes "1.0 1.7".
        /// </summary>
        private string NormalizeSearchText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.ToLowerInvariant()
                .Replace('ı', 'i')
                .Replace('İ', 'i')
                .Replace('ö', 'o')
                .Replace('ü', 'u')
                .Replace('ş', 's')
                .Replace('ğ', 'g')
                .Replace('ç', 'c')
                .Replace("alpha", "1.0")
                .Replace("beta", "1.0")
                .Replace("b1.", "1.0")
                .Replace("1.0", "1.0"), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Chooses which item a search points to. With a version token, a marker search wants the
        /// OptiFine item whose BaseVersionId equals the token, and any other search wants an exact
        /// Id match. Next comes an item whose SecondaryText equals the token, then, with a marker,
        /// any OptiFine item. Last is the first item that is neither client nor OptiFine, or
        /// failing that the first item. "1.20.1" has no marker and returns the item with Id
        /// "1.20.1".
        /// </summary>
        private LauncherVersionItem FindPreferredVersion(IEnumerable<LauncherVersionItem> versions, string searchText)
        {
            if (versions == null)
            {
                return null;
            }
            List<LauncherVersionItem> candidates = versions.Where(item => item != null).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            string normalized = NormalizeSearchText(searchText);
            string versionToken = ExtractVersionToken(normalized);
            // The marker is detected as a plain substring, "1.0" or "1,0", anywhere in the
            // normalized text.
            bool hasMarker = normalized.Contains("1.0") || normalized.Contains("1,0");

            if (!string.IsNullOrWhiteSpace(versionToken))
            {
                if (hasMarker)
                {
                    LauncherVersionItem markerMatch = candidates.FirstOrDefault(item => item.IsOptiFine && string.Equals(item.BaseVersionId, versionToken, StringComparison.OrdinalIgnoreCase));
                    if (markerMatch != null)
                    {
                        return markerMatch;
                    }
                }
                else
                {
                    LauncherVersionItem idMatch = candidates.FirstOrDefault(item => string.Equals(item.Id, versionToken, StringComparison.OrdinalIgnoreCase));
                    if (idMatch != null)
                    {
                        return idMatch;
                    }
                }

                LauncherVersionItem secondaryMatch = candidates.FirstOrDefault(item => string.Equals(item.SecondaryText, versionToken, StringComparison.OrdinalIgnoreCase));
                if (secondaryMatch != null)
                {
                    return secondaryMatch;
                }
            }

            if (hasMarker)
            {
                LauncherVersionItem optiFineMatch = candidates.FirstOrDefault(item => item.IsOptiFine);
                if (optiFineMatch != null)
                {
                    return optiFineMatch;
                }
            }

            return candidates.FirstOrDefault(item => !item.IsGarleRenClient && !item.IsOptiFine) ?? candidates.FirstOrDefault();
        }

        private string ExtractVersionToken(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            Match match = Regex.Match(text, @"\d+\.\d+(\.\d+)?");
            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Value;
        }

        /// <summary>
        /// Maps manifest type strings, ignoring case, to display labels. A blank type becomes
        /// "Klasör", and an unknown one is shown in upper case, so "pending" becomes "PENDING".
        /// </summary>
        private string GetVersionTypeLabel(string type)
        {
            switch ((type ?? string.Empty).ToLowerInvariant())
            {
                case "release":
                    return "Release";
                case "snapshot":
                    return "Snapshot";
                case "old_beta":
                    return "Beta";
                case "old_alpha":
                    return "Alpha";
                default:
                    return string.IsNullOrWhiteSpace(type) ? "Klasör" : type.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Tries the URLs in order, each with an 8-second timeout, and returns the first body that
        /// contains the quoted key "versions". That is a substring test, not a JSON parse. When
        /// caching is on and the URL contains "version_manifest", the body is also written to the
        /// cache file. When no URL succeeds it throws InvalidOperationException.
        /// </summary>
        private async Task<string> FetchVersionManifestAsync(IEnumerable<string> urls, bool saveMojangManifestCache = true, string failureLogPrefix = "Manifest kaynagi kullanilamadi")
        {
            string lastError = null;
            string failureMessage = failureLogPrefix;
            foreach (string url in urls ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    continue;
                }

                try
                {
                    string body = await DownloadTextAsync(url, TimeSpan.FromSeconds(8));
                    if (body != null && body.IndexOf("\"versions\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (saveMojangManifestCache && url.IndexOf("version_manifest", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            WriteManifestCache(body);
                        }
                        return body;
                    }
                    // A body without the key is noted only if nothing has been noted yet, while
                    // exception details below always overwrite. The last non-empty exception
                    // detail therefore wins, and a null body records nothing.
                    if (body != null && string.IsNullOrWhiteSpace(lastError))
                    {
                        lastError = url + " bos veya gecersiz JSON dondurdu.";
                    }
                }
                catch (Exception ex)
                {
                    // GetBaseException reaches the innermost exception's message. That detail goes
                    // into both lastError and the bracketed part of failureMessage.
                    string detail = ex.GetBaseException().Message;
                    if (!string.IsNullOrWhiteSpace(detail))
                    {
                        lastError = url + ": " + detail;
                        failureMessage = failureLogPrefix + " (" + detail + ")";
                    }
                    else if (string.IsNullOrWhiteSpace(lastError))
                    {
                        lastError = url;
                    }
                }
            }

            // With a custom prefix and nothing recorded, the message is the prefix alone; a custom
            // prefix "P" and an empty URL list give "P". Otherwise lastError, or the default text,
            // is appended.
            string message = failureMessage + ((string.IsNullOrWhiteSpace(lastError) && failureLogPrefix != "Manifest kaynagi kullanilamadi") ? null : (lastError ?? "Manifest kaynagi kullanilamadi"));
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Returns the cached manifest text, or null when the file is absent or cannot be read;
        /// either path is logged.
        /// </summary>
        private string ReadManifestCache()
        {
            try
            {
                if (File.Exists(versionManifestCacheFile))
                {
                    AppendLauncherLog("Önbellekteki manifest kullanılıyor.");
                    return File.ReadAllText(versionManifestCacheFile);
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog("Manifest cache okuma hatasi: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Cache write problems are logged here and never reach the caller of
        /// FetchVersionManifestAsync.
        /// </summary>
        private void WriteManifestCache(string manifestJson)
        {
            try
            {
                WriteTextFileSafely(versionManifestCacheFile, manifestJson, "Manifest cache yazma hatasi");
            }
            catch (Exception ex)
            {
                AppendLauncherLog("Manifest cache kaydetme hatasi: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank path or blank content is skipped, so an empty body never replaces an existing
        /// file. Parent directories are created first. Errors are logged as errorContext followed
        /// by " hatasi".
        /// </summary>
        private void WriteTextFileSafely(string path, string content, string errorContext)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(path, content);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(errorContext + " hatasi: " + ex.Message);
            }
        }

        /// <summary>
        /// Left-to-right horizontal gradient with two stops, at offsets 0.0 and 1.0.
        /// </summary>
        private LinearGradientBrush CreateAccentGradientBrush()
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = {
                    new GradientStop(Color.FromRgb(0xFF, 0x1E, 0x1E), 0.0),
                    new GradientStop(Color.FromRgb(0xFF, 0x64, 0x00), 1.0)
                }
            };
        }

        /// <summary>
        /// Starts from a translucent white foreground (alpha 0x70 of 0xFF, about 44%). Recognized
        /// roles, compared ignoring case, get their canonical text and a highlight brush. Any other
        /// role shows "Oyuncu" with the default colour.
        /// </summary>
        private void ApplyUserRole(string role)
        {
            UserRoleText.Foreground = new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF));

            if (role.Equals("Kurucu", StringComparison.OrdinalIgnoreCase))
            {
                UserRoleText.Text = "Kurucu";
                UserRoleText.Foreground = CreateAccentGradientBrush();
            }
            else if (role.Equals("Admin", StringComparison.OrdinalIgnoreCase))
            {
                UserRoleText.Text = "Admin";
                UserRoleText.Foreground = CreateRoleHighlightBrush();
            }
            else if (role.Equals("Oyuncu+", StringComparison.OrdinalIgnoreCase))
            {
                UserRoleText.Text = "Oyuncu+";
                UserRoleText.Foreground = CreateRoleHighlightBrush();
            }
            else if (role.Equals("YouTuber", StringComparison.OrdinalIgnoreCase) ||
                     role.Equals("Youtuber", StringComparison.OrdinalIgnoreCase))
            {
                UserRoleText.Text = "YouTuber";
                UserRoleText.Foreground = CreateRoleHighlightBrush();
            }
            else
            {
                UserRoleText.Text = "Oyuncu";
            }
        }

        private Brush CreateRoleHighlightBrush()
        {
            return new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0xFF));
        }

        /// <summary>
        /// The file holds a tick count as text; 36000000000 ticks is one hour. A missing or
        /// unparsable file leaves totalPlayTime unchanged, and read errors are ignored.
        /// </summary>
        private void LoadPlayTime()
        {
            try
            {
                long ticks;
                if (File.Exists(playtimeFile) && long.TryParse(File.ReadAllText(playtimeFile), out ticks))
                {
                    totalPlayTime = TimeSpan.FromTicks(ticks);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the file with the current tick count; write errors are ignored.
        /// </summary>
        private void SavePlayTime()
        {
            try
            {
                File.WriteAllText(playtimeFile, totalPlayTime.Ticks.ToString());
            }
            catch
            {
            }
        }

        private void NoOp()
        {
        }

        /// <summary>
        /// Sanitizes the message and puts the local time directly in front of it. Under
        /// LauncherLogLock it then classifies, throttles, rotates and appends. The lock keeps the
        /// throttle state and file operations in order between concurrent callers. Every exception
        /// is swallowed, so logging never fails its caller.
        /// </summary>
        private void AppendLauncherLog(string message)
        {
            try
            {
                message = SanitizeText(message);
                string line = string.Format("{0}{1}{2}", DateTime.Now, message, Environment.NewLine);
                lock (LauncherLogLock)
                {
                    string category = GetLogCategory(message);
                    if (!ShouldWriteLogLine(category, ref line))
                    {
                        return;
                    }

                    // Rotation is told the UTF-8 size of the new line, so it happens before this
                    // append would push the file past MaxLauncherLogBytes.
                    RotateLauncherLog(logFile, Encoding.UTF8.GetByteCount(line));
                    File.AppendAllText(logFile, line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uncategorized lines are always written. The first line of a category is written and
        /// starts its state. Lines inside RepeatedLogThrottleWindow of the last written one are
        /// counted and dropped. The window is measured from the last written line, so a steady
        /// stream produces one line per window. If five lines were dropped, the next line after the
        /// window carries a note of 5 skips, and the counter resets.
        /// </summary>
        private bool ShouldWriteLogLine(string category, ref string line)
        {
            if (string.IsNullOrEmpty(category))
            {
                return true;
            }

            DateTime now = DateTime.UtcNow;
            LogThrottleState state;
            if (!SuppressedLogStates.TryGetValue(category, out state))
            {
                SuppressedLogStates[category] = new LogThrottleState
                {
                    LastWrittenUtc = now,
                    SuppressedCount = 0
                };
                return true;
            }

            if (now - state.LastWrittenUtc < RepeatedLogThrottleWindow)
            {
                state.SuppressedCount++;
                return false;
            }

            if (state.SuppressedCount > 0)
            {
                string suffix = string.Format(" (ayni kayit son surede {0} kez daha atlandi)", state.SuppressedCount);
                // The skip note goes before the trailing newline, so it stays on the same log
                // line.
                int lastLineIndex = line.LastIndexOf(Environment.NewLine, StringComparison.Ordinal);
                if (lastLineIndex >= 0)
                {
                    line = line.Substring(0, lastLineIndex) + suffix + Environment.NewLine;
                }
                else
                {
                    line += suffix;
                }
            }

            state.LastWrittenUtc = now;
            state.SuppressedCount = 0;
            return true;
        }

        /// <summary>
        /// Checks run in order and the first match wins: both keywords, then the regex pattern
        /// ignoring case, then the third keyword. Null means no throttling.
        /// </summary>
        private string GetLogCategory(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return null;
            }

            if (message.IndexOf(StringTable.LogKeywordPrimary(), StringComparison.OrdinalIgnoreCase) >= 0 &&
                message.IndexOf(StringTable.LogKeywordSecondary(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StringTable.LogCategoryCombined();
            }

            if (Regex.IsMatch(message, StringTable.LogCategoryPattern(), RegexOptions.IgnoreCase))
            {
                return StringTable.LogCategoryPatternMatch();
            }

            if (message.IndexOf(StringTable.LogKeywordTertiary(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return StringTable.LogCategoryTertiary();
            }

            return null;
        }

        /// <summary>
        /// Does nothing for a blank path or a missing file, or while the current size plus incoming
        /// bytes stays within MaxLauncherLogBytes; negative counts are treated as 0. Otherwise
        /// backups shift one index up from the highest down, so each target has already moved on
        /// before it is overwritten. With three backups: 2 to 3, 1 to 2, then the live log to 1.
        /// The next append then starts a new file.
        /// </summary>
        private void RotateLauncherLog(string path, int incomingBytes)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (!File.Exists(path))
                {
                    return;
                }

                if (new FileInfo(path).Length + Math.Max(0, incomingBytes) <= MaxLauncherLogBytes)
                {
                    return;
                }

                for (int index = MaxLauncherLogBackups; index >= 1; index--)
                {
                    // At index 1 the source is the live log itself; higher indexes take the
                    // previous backup.
                    string source = index == 1 ? path : path + StringTable.CachedText152() + (index - 1).ToString();
                    string target = path + StringTable.CachedText152() + index.ToString();
                    if (File.Exists(source))
                    {
                        // The delete and the move each have their own try, so one failure does not
                        // stop the remaining shifts.
                        try
                        {
                            if (File.Exists(target))
                            {
                                File.Delete(target);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            TrimAndMoveLogFile(source, target);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A file within the limit is moved as it is. A larger one keeps only its last
        /// MaxLauncherLogBytes bytes in the target, and the source is then deleted.
        /// </summary>
        private void TrimAndMoveLogFile(string sourcePath, string targetPath)
        {
            FileInfo sourceInfo = new FileInfo(sourcePath);
            if (sourceInfo.Length <= MaxLauncherLogBytes)
            {
                File.Move(sourcePath, targetPath);
                return;
            }

            byte[] buffer = new byte[MaxLauncherLogBytes];
            // FileShare.ReadWrite allows the file to be opened while another handle is writing to
            // it.
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The early return guarantees the file is longer than the limit, so seeking back
                // that far from the end stays inside the file.
                source.Seek(-MaxLauncherLogBytes, SeekOrigin.End);
                int totalRead = 0;
                // Read can return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends.
                while (totalRead < buffer.Length)
                {
                    int read = source.Read(buffer, totalRead, buffer.Length - totalRead);
                    if (read <= 0)
                    {
                        break;
                    }

                    totalRead += read;
                }

                // FileMode.Create replaces any file already at the target path.
                using (FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    target.Write(buffer, 0, totalRead);
                }
            }

            // The source is deleted only after the target has been written; an exception before
            // this leaves the source in place for the caller to ignore.
            File.Delete(sourcePath);
        }
    }
}
