using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Integrity;
using StringTable = global::App.Strings.StringTable;

namespace AllaRo
{
    // Start-up of the main window (version lists, avatar, news), the UI helpers its handlers use,
    // the file and URL checks of the download paths, and the way back to the login form.
    public partial class MainWindow
    {
        // Log texts of the start-up and launch steps. They are hidden texts: each holds its own name.
        private static readonly string startupStatusLibPrefix = nameof(startupStatusLibPrefix);
        private static readonly string startupLibSkipPrefix = nameof(startupLibSkipPrefix);
        private static readonly string startupStatusNativePrefix = nameof(startupStatusNativePrefix);
        private static readonly string startupNativeSkipPrefix = nameof(startupNativeSkipPrefix);
        private static readonly string startupLibErrorPrefix = nameof(startupLibErrorPrefix);
        private static readonly string startupLogConfigErrorPrefix = nameof(startupLogConfigErrorPrefix);
        private static readonly string startupRuntimeReuseLauncher = nameof(startupRuntimeReuseLauncher);
        private static readonly string startupRuntimeReuseEta = nameof(startupRuntimeReuseEta);
        private static readonly string startupRuntimeReuseFallback = nameof(startupRuntimeReuseFallback);
        private static readonly string startupRuntimeFallbackMultiInstance = nameof(startupRuntimeFallbackMultiInstance);
        private static readonly string startupProcessExitedEarly = nameof(startupProcessExitedEarly);
        private static readonly string startupOptiFineCacheContext = nameof(startupOptiFineCacheContext);
        private static readonly string startupVersionListErrorPrefix = nameof(startupVersionListErrorPrefix);
        private static readonly string startupNewsErrorPrefix = nameof(startupNewsErrorPrefix);

        private async Task BeginStartupAsync()
        {
            LoadPlayerAvatar();
            // The news is loaded now so the News panel already holds cards when it is opened.
            await RefreshNewsAsync();
        }

        /// <summary>
        /// Loads the vanilla versions (version manifest), the OptiFine builds (downloads page) and
        /// the remote profiles side by side. The manifest and the OptiFine page fall back to their
        /// cache files when the download fails; the built-in client entry stays in every case.
        /// </summary>
        private async Task LoadLauncherDataAsync()
        {
            Task<string> manifestTask = FetchVersionManifestAsync(MojangVersionManifestUrls);
            Task<string> optiFineTask = DownloadTextAsync(OptiFineDownloadsUrl, TimeSpan.FromSeconds(30.0));
            Task<List<LauncherVersionItem>> remoteTask = LoadRemoteVersionProfilesAsync();
            List<LauncherVersionItem> loadedVersions = new List<LauncherVersionItem>();
            List<LauncherVersionItem> optifineVersions = new List<LauncherVersionItem>();
            string manifestJson;
            try
            {
                manifestJson = await manifestTask;
            }
            catch (Exception ex)
            {
                // Every manifest address failed; the message names the cause.
                AppendLauncherLog(ex.Message);
                manifestJson = ReadManifestCache();
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(manifestJson))
                {
                    foreach (object versionObject in ToObjectList(GetValueOrNull(AsDictionary(jsonSerializer.DeserializeObject(manifestJson)), "versions")))
                    {
                        Dictionary<string, object> entry = AsDictionary(versionObject);
                        string id = GetStringValue(entry, "id");
                        string type = GetStringValue(entry, "type");
                        if (!string.IsNullOrWhiteSpace(id))
                            loadedVersions.Add(new LauncherVersionItem { Id = id, DisplayName = id, Type = type, TypeLabel = GetVersionTypeLabel(type), Url = GetStringValue(entry, "url") });
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(startupVersionListErrorPrefix + ex.Message);
            }

            try
            {
                string optiFineHtml = await optiFineTask;
                if (!string.IsNullOrWhiteSpace(optiFineHtml))
                    WriteTextFileSafely(optifineDownloadsCacheFile, optiFineHtml, startupOptiFineCacheContext);
                else if (File.Exists(optifineDownloadsCacheFile))
                    optiFineHtml = File.ReadAllText(optifineDownloadsCacheFile);
                optifineVersions = ParseOptiFineDownloads(optiFineHtml);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(startupVersionListErrorPrefix + ex.Message);
            }

            RefreshVersionList(loadedVersions, optifineVersions, await remoteTask);
        }

        /// <summary>
        /// Downloads every news source, keeps each article once, and shows the newest three. A
        /// refresh that finds nothing keeps the news shown before; a refresh already running makes
        /// this call return at once.
        /// </summary>
        private async Task RefreshNewsAsync()
        {
            if (isLoadingNews)
                return;

            isLoadingNews = true;
            try
            {
                List<NewsItem> collected = new List<NewsItem>();
                HashSet<string> articleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (NewsSource source in NewsSources)
                {
                    string html = await FetchPageTextAsync(source.Url);
                    if (string.IsNullOrWhiteSpace(html))
                        continue;

                    foreach (NewsItem item in ParseNewsItems(html, source.Category))
                    {
                        if (articleKeys.Add(GetArticleKey(item)))
                            collected.Add(item);
                    }
                }

                List<NewsItem> latest = TakeNewestNewsItems(collected);
                if (latest.Count > 0)
                {
                    cachedNewsItems.Clear();
                    cachedNewsItems.AddRange(latest);
                }

                ShowNewsItems(cachedNewsItems);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(startupNewsErrorPrefix + ex.Message);
            }
            finally
            {
                isLoadingNews = false;
            }
        }

        /// <summary>
        /// Fills a news card's picture once it is downloaded; a missing or unreadable picture
        /// leaves the card's image area empty.
        /// </summary>
        private async void LoadImageAsync(System.Windows.Controls.Image image, string imageUrl)
        {
            if (image == null || string.IsNullOrWhiteSpace(imageUrl))
                return;

            try
            {
                BitmapImage bitmap = DecodeImage(await DownloadImageBytesAsync(imageUrl));
                if (bitmap != null && !isClosing)
                    image.Source = bitmap;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(startupNewsErrorPrefix + ex.GetType().Name);
            }
        }

        private void TitleBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private async void OnLaunchClick(object sender, RoutedEventArgs e)
        {
            await LaunchSelectedVersionAsync();
        }

        /// <summary>
        /// Reopens the version list after a rebuild closed it. The restore flag makes the close
        /// event that ends this reopened list do no further work.
        /// </summary>
        private void OpenVersionDropDown()
        {
            if (VersionComboBox == null || VersionComboBox.IsDropDownOpen || launcherVersions.Count == 0)
                return;

            isRestoringVersionDropDown = true;
            VersionComboBox.IsDropDownOpen = true;
        }

        /// <summary>
        /// Runs after the drain of a logout: the login form opens before this window closes, so
        /// the application keeps a window and does not shut down.
        /// </summary>
        private void LaunchLoginForm()
        {
            new LoginForm().Show();
            Close();
        }

        private ClockSync.ClockSyncResult MeasureClockOffset()
        {
            return ClockSync.MeasureClockOffset(new Action<string>(AppendLauncherLog));
        }

        private void ShowStatusText(string text)
        {
            LaunchProgressPanel.Visibility = Visibility.Visible;
            StatusText.Text = text;
        }

        /// <summary>
        /// Shows the error and returns the launch controls to their idle state. A refused
        /// start-up gate (pending antivirus text) is shown as a warning rather than an error.
        /// </summary>
        private void ShowErrorAndReset(string msg, string refusedStartupGate)
        {
            isLaunching = false;
            LaunchProgressBar.Value = 0;
            LaunchProgressPanel.Visibility = Visibility.Collapsed;
            PlayButton.IsEnabled = !coordinatorCloseFailed;
            // The window may be hidden while a game runs; it is shown so the message box has a
            // visible owner.
            if (!IsVisible)
                Show();
            MessageBox.Show(this, msg, StringTable.CachedText1759(), MessageBoxButton.OK, refusedStartupGate != null ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }

        /// <summary>
        /// Takes the late result of a security check that outlived its 90-second wait: a
        /// detection still ends the session as it does in time.
        /// </summary>
        private void OnLateSecurityCheckCompleted(Task<Tuple<bool, string>> checkTask)
        {
            if (checkTask.Status != TaskStatus.RanToCompletion || !checkTask.Result.Item1)
                return;

            string reason = checkTask.Result.Item2;
            AppendLauncherLog(StringTable.DetectionLogPrefix() + reason);
            RunOnUiThread(delegate
            {
                if (Application.Current is App app)
                    app.ShowSecurityShutdown(reason);
                else
                    ShowErrorMessage(StringTable.SecurityBlockPrefix() + reason + StringTable.SecurityBlockSuffix());
            });
        }

        /// <summary>
        /// Only the built-in id is a candidate. Left as its placeholder it fails the numeric check,
        /// and presence starts with an empty id.
        /// </summary>
        private IEnumerable<string> ReadDiscordApplicationIdCandidates()
        {
            yield return BuiltInDiscordApplicationId;
        }

        /// <summary>
        /// Total physical memory in MiB from WMI, or 0 when it cannot be read.
        /// </summary>
        private long GetTotalRamMb()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                        return (long)(Convert.ToUInt64(result["TotalPhysicalMemory"]) / (1024UL * 1024UL));
                }
            }
            catch
            {
            }

            return 0L;
        }

        /// <summary>
        /// A profile id becomes a folder and file name under the versions folder, so it must be a
        /// single plain name: no path characters and not "." or "..".
        /// </summary>
        private static bool IsValidProfileName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name.Trim('.').Length > 0;
        }

        private static bool IsTrustedHttpsUrl(string url)
        {
            return DrainDiagnostics.ValidatePlayerUrl(url) != null;
        }

        /// <summary>
        /// Replaces every character that a file name cannot hold with '_'. A name made only of dots
        /// (or nothing) becomes "_", so the result never names a parent or the folder itself.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string sanitized = new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return sanitized.Trim('.').Length == 0 ? "_" : sanitized;
        }

        /// <summary>
        /// Turns a manifest key such as "bin/java.exe" into a relative path with this system's
        /// separators. Leading separators are dropped so the result never counts as rooted.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            return path.Trim().Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// True when the file exists, has the expected size (0 means unknown) and its SHA-1 equals
        /// the expected hex hash. Without an expected hash only the size is checked.
        /// </summary>
        private static bool FileMatchesSizeAndHash(string path, long expectedSize, string expectedSha1)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || (expectedSize > 0L && info.Length != expectedSize))
                    return false;
                if (string.IsNullOrWhiteSpace(expectedSha1))
                    return true;

                using (SHA1 sha1 = SHA1.Create())
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string actual = string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("x2")));
                    return string.Equals(actual, expectedSha1.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes a link taken from an OptiFine page usable: entities are decoded, and a relative
        /// or scheme-relative link is resolved against the OptiFine site.
        /// </summary>
        private static string NormalizeDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;

            string decoded = WebUtility.HtmlDecode(url.Trim());
            Uri absolute;
            return Uri.TryCreate(new Uri(OptiFineBaseUrl), decoded, out absolute) ? absolute.AbsoluteUri : decoded;
        }
    }
}
