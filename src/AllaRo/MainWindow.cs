/*
 * Holds the launcher's main window. The constructor works out the data folders under the roaming
 * application-data directory, creates them, wires the window's events and starts the background
 * loading. The version list starts as one built-in client entry. Other entries come from an HTML
 * download page parsed by ParseOptiFineDownloads and from a remote profile JSON document parsed by
 * ParseRemoteProfiles, and the filter combo box decides which are shown. Launch progress is
 * stamped against six percent thresholds and logged once as a timeline. Game-side status lines are
 * read as space-separated key=value tokens, and incident text can be sealed into an RSA/AES/HMAC
 * package.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Integrity;
using StringTable = global::App.Strings.StringTable;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        private const string GarleRenVersionId = "garleren-client";
        private const int GarleRenClientJavaMajor = 8;
        private const string GarleRenClientJavaComponent = "jre-legacy";
        private const string BuiltInDiscordApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        private const string OptiFineDownloadsUrl = "https://optifine.net/downloads";
        private const string OptiFineBaseUrl = "https://optifine.net/";
        private const string RemoteVersionProfileCacheName = "minecraft_profiles_cache.json";
        private const string LaunchWrapperMavenPath = "net/minecraft/launchwrapper/1.12/launchwrapper-1.12.jar";
        /// <summary>
        /// 1024 × 1024 = 1,048,576 bytes, one mebibyte.
        /// </summary>
        private const long MinProtectedClientBytes = 1024L * 1024L;
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes.
        /// </summary>
        private const long MaxLauncherLogBytes = 8L * 1024L * 1024L;
        private const int MaxLauncherLogBackups = 2;
        /// <summary>
        /// The environment variable is read again on each access, so a change takes effect on the
        /// next read without a restart.
        /// </summary>
        private static string[] RemoteVersionProfileManifestUrls
        {
            get
            {
                string miraDownloadsBase = Environment.GetEnvironmentVariable("GARLEREN_MIRA_DOWNLOADS");
                // A variable that is unset, empty or only whitespace falls through to the built-in
                // list.
                if (!string.IsNullOrWhiteSpace(miraDownloadsBase))
                {
                    // A slash is added only when missing, so a base of "mirror" and a base of
                    // "mirror/" both give "mirror/cache/minecraft_profiles_cache.json".
                    string urlBase = miraDownloadsBase.EndsWith("/", StringComparison.Ordinal) ? miraDownloadsBase : miraDownloadsBase + "/";
                    return new string[] { urlBase + "cache/minecraft_profiles_cache.json" };
                }
                return new string[]
                {
                    "https://downloads.example/downloads/cache/minecraft_profiles_cache.json",
                    "https://downloads.example/downloads/cache/minecraft_profiles_cache.json"
                };
            }
        }

        private string username;
        private readonly string appData;
        private readonly string launcherFolder;
        private readonly string libsFolder;
        private readonly string nativesFolder;
        private readonly string assetsFolder;
        private readonly string vanillaVersionsFolder;
        private readonly string vanillaLibrariesFolder;
        private readonly string optifineFolder;
        private readonly string javaRuntimesFolder;
        private readonly string objectsFolder;
        private readonly string indexesFolder;
        private readonly string newsFolder;
        private readonly string versionManifestCacheFile;
        private readonly string optifineDownloadsCacheFile;
        private readonly string remoteVersionProfilesCacheFile;
        private readonly string logFile;
        private readonly string playtimeFile;
        /// <summary>
        /// This client is separate from httpClient, and ResetHttpClient never replaces it.
        /// </summary>
        private readonly HttpClient skinHttpClient = CreateHttpClient();
        private readonly CancellationTokenSource launcherLifetime = new CancellationTokenSource();
        private string securityObservationRunId = Launcher.ExtractedLibrary.CreateRandomHex(32);
        private TimeSpan totalPlayTime = TimeSpan.Zero;

        /// <summary>
        /// Mutable rather than readonly because GetHttpClient and ResetHttpClient swap in new
        /// instances.
        /// </summary>
        private HttpClient httpClient;
        private Process gameProcess;
        private PresenceClient discordPresence;
        private bool isLaunching;
        private int launchOperationInFlight;
        private volatile bool isClosing;
        private DateTime sessionStartTime;
        private string lastVersionSearchText = string.Empty;
        private readonly List<NewsItem> cachedNewsItems = new List<NewsItem>();
        private readonly JavaScriptSerializer jsonSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly List<LauncherVersionItem> allLauncherVersions = new List<LauncherVersionItem>();
        private readonly List<LauncherVersionItem> launcherVersions = new List<LauncherVersionItem>();
        private readonly HashSet<string> installedVanillaVersionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> installedVersionJsonIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> installedOptiFineFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime installedVersionStateCacheUtc = DateTime.MinValue;
        private Grid currentPanel;
        private bool isLoadingNews;
        private bool isApplyingVersionFilter;
        private bool isRestoringVersionDropDown;
        private bool userPickedVersionFromList;
        private LauncherVersionItem lastValidSelectedVersion;
        private volatile bool gameWindowShown;
        private Stopwatch launchTimelineClock;
        private const long SlowLaunchMilliseconds = 120000L;
        /// <summary>
        /// Six slots, one per entry of LaunchMarkPercents at the same index. A value of 0 means the
        /// threshold was not reached yet, which is why RecordLaunchMark stores at least 1.
        /// </summary>
        private readonly long[] launchMarks = new long[6];
        private static readonly int[] LaunchMarkPercents = { 5, 25, 45, 65, 85, 99 };
        /// <summary>
        /// The user-facing messages below are format strings, and {0} takes a code when a caller
        /// formats them.
        /// </summary>
        internal const string GameEndedBeforeWindow =
            "Oyun süreci başladı ama pencere açılmadan kapandı. Bilgisayarda başka programları kapatıp yeniden deneyin; " +
            "sorun sürerse bilgisayarı yeniden başlatın ve %appdata%\\.garleren\\launcher_debug.log dosyasını yetkililere iletin.";
        internal const string GameEndedUnexpectedly =
            "Oyun beklenmedik şekilde kapandı (kod: {0}). Bu bir kapatma isteği değildi. " +
            "Kayıtlar %appdata%\\.garleren\\logs klasöründe; sorun sürerse yetkililere iletin.";
        internal const string GameClosedByAntiCheatIntegrity =
            "Easy Anti-Cheat oyunu kapattı (bütünlük ihlali, kod: {0}). Oyunu yeniden açabilirsiniz; tekrarlarsa arka planda açık overlay " +
            "ve ses programlarını (Discord, NVIDIA, SteelSeries vb.) kapatıp deneyin. Sorun sürerse %appdata%\\.garleren\\logs klasörünü yetkililere iletin.";
        internal const string GameClosedByAntiCheatRemoval =
            "Easy Anti-Cheat sunucusu oyun oturumunu sonlandırdı (kod: {0}). İnternet bağlantınızı kontrol edip oyunu yeniden açın; " +
            "sorun sürerse %appdata%\\.garleren\\logs klasörünü yetkililere iletin.";
        internal const string GameClosedByLoaderWatchdog =
            "Oyun içi koruma yükleyicisi Launcher ile bağlantısını yitirdiği için oyunu kapattı (kod: {0}). Launcher'ı kapatıp yeniden açın; " +
            "tekrarlarsa arka plandaki antivirüs, ses ve overlay programlarını kapatıp deneyin. Sorun sürerse %appdata%\\.garleren\\logs klasörünü yetkililere iletin.";
        /// <summary>
        /// RSA public key used only by EncryptPayload to wrap the per-message key material.
        /// </summary>
        private const string IncidentChannelPublicKeyXml =
            "<RSAKeyValue><Modulus>38+TMXULTw+wnP+xFD/zIfmf/ViwP5+n57Ff4Y7UsKOr+vQFHLBPAO8fVIJBnCkjaJbf7Ts2+jLDPOIT+3Vvqw/eey1jVenUm4XD0bKNFuHnbOc2yrhYFsWJwYOctYvfZJ3rFZir1XQ9sfRz2AA9tn2oOQeljrlvqESxxubj541ISklaoHQ76nH1p1mHM7mMP7xEjIqEo/EpK+LQXnLvLA9IH7aDqrd9skSYrXrMtEobkrmRnAF1+oVy0mhTdArMGkfLxtt/xLShUvGW1485M2uEAr7fIcA1s+dcuEFgT0HVUPSAhR5AmWkhW/B4im7rDXHv+elNHpUA2yMhCYHE7Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private volatile bool reopenLoginAfterClose;
        private static int repairOffered;
        private DateTime lastPlayerUrlOpenUtc = DateTime.MinValue;
        private DateTime lastSessionEndUtc = DateTime.MinValue;
        private LocalUiSession coordinatorUi;
        private bool coordinatorGameRunning;
        private Task coordinatorReturnTask = Task.CompletedTask;
        private Task activePlayTask = Task.CompletedTask;
        private bool closeDrainStarted;
        private bool closeDrainComplete;
        private bool coordinatorCloseFailed;
        /// <summary>
        /// 5000 ms is five seconds.
        /// </summary>
        private const int WindowCloseDrainMilliseconds = 5000;
        private static volatile bool webView2Broken;

        public MainWindow(string user)
        {
            InitializeComponent();
            // This is a process-wide setting, so it affects every later connection made through
            // ServicePointManager, not only this window's clients.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;

            // The displayed name falls back to the Windows account name for null or blank input,
            // while ReportClient on the next line gets the raw argument unchanged.
            username = string.IsNullOrWhiteSpace(user) ? Environment.UserName : user;
            ReportClient.SetClaimedUser(user);
            // The three callbacks hand the scanner this window's logging, exit-with-warning and
            // report-submission methods.
            ModuleScanner.Start(
                new Action<string>(AppendLauncherLog),
                new Action<string, string>(ExitWithSecurityWarning),
                new Func<string, bool>(SubmitBrowserSecurityReport));

            UsernameText.Text = username;
            TopRightSkinFallbackText.Text = GetInitial(username);
            ApplyUserRole(username);

            MouseDown += TitleBarMouseDown;

            appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            launcherFolder = Path.Combine(appData, ".garleren");
            libsFolder = Path.Combine(launcherFolder, "libraries");
            nativesFolder = Path.Combine(launcherFolder, "natives");
            assetsFolder = Path.Combine(launcherFolder, "assets");
            vanillaVersionsFolder = Path.Combine(launcherFolder, "versions");
            // This resolves to the same path as libsFolder, so both fields name one "libraries"
            // directory.
            vanillaLibrariesFolder = Path.Combine(launcherFolder, "libraries");
            optifineFolder = Path.Combine(launcherFolder, "optifine_mods");
            javaRuntimesFolder = Path.Combine(launcherFolder, "java_runtimes");
            objectsFolder = Path.Combine(assetsFolder, "objects");
            indexesFolder = Path.Combine(assetsFolder, "indexes");
            newsFolder = Path.Combine(launcherFolder, "news");
            versionManifestCacheFile = Path.Combine(launcherFolder, "version_manifest.json");
            optifineDownloadsCacheFile = Path.Combine(launcherFolder, "optifine_downloads_cache.html");
            remoteVersionProfilesCacheFile = Path.Combine(launcherFolder, RemoteVersionProfileCacheName);
            playtimeFile = Path.Combine(launcherFolder, "playtime.txt");

            // CreateDirectory does nothing for a directory that already exists, so this runs
            // safely on each start. It has to run before any of the loaders started below touch
            // these paths.
            Directory.CreateDirectory(launcherFolder);
            Directory.CreateDirectory(libsFolder);
            Directory.CreateDirectory(nativesFolder);
            Directory.CreateDirectory(assetsFolder);
            Directory.CreateDirectory(vanillaVersionsFolder);
            Directory.CreateDirectory(vanillaLibrariesFolder);
            Directory.CreateDirectory(optifineFolder);
            Directory.CreateDirectory(javaRuntimesFolder);
            Directory.CreateDirectory(objectsFolder);
            Directory.CreateDirectory(indexesFolder);
            Directory.CreateDirectory(newsFolder);

            logFile = Path.Combine(launcherFolder, "launcher_debug.log");
            // Leftover logs are deleted one by one. A failure on one file, such as a lock, is
            // swallowed so that it neither stops the other deletion nor the constructor.
            foreach (string obsoleteLogName in new[] { "nogui_capture_debug.log", "nogui_capture_error.log" })
            {
                try
                {
                    string obsoleteLogFile = Path.Combine(launcherFolder, obsoleteLogName);
                    if (File.Exists(obsoleteLogFile))
                    {
                        File.Delete(obsoleteLogFile);
                    }
                }
                catch
                {
                }
            }

            httpClient = CreateHttpClient();

            MinimizeButton.Click += OnMinimizeClick;
            CloseButton.Click += OnQuitClick;
            BtnExitMenu.Click += OnExitClick;
            BtnLogoutMenu.Click += OnReopenLoginClick;
            BtnDiscord.Click += OpenLinkClick;
            BtnInstagram.Click += OpenSecondLinkClick;
            PlayButton.Click += OnLaunchClick;
            VersionComboBox.SelectionChanged += OnVersionSelectionChanged;
            VersionComboBox.DropDownClosed += OnVersionDropDownClosed;
            VersionFilterComboBox.SelectionChanged += OnVersionSelectionReset;
            VersionSearchBox.TextChanged += OnVersionSearchTextChanged;
            LoadPlayTime();
            NoOp();
            OnlinePlayersText.Text = App.OnlinePlayerCount;
            // The count event can fire off the UI thread, so QueueStatusUpdate marshals each
            // update.
            App.OnlinePlayerCountUpdated += QueueStatusUpdate;
            // The startup and data loaders are started without awaiting, so the constructor
            // returns while they run. LoadVersionList fills the list synchronously with the
            // built-in entry in between.
            BeginStartupAsync();
            LoadVersionList();
            LoadLauncherDataAsync();

            currentPanel = HomePanel;
            HighlightNavButton(BtnHome);
            StartDiscordPresence();
            RefreshMusicControls();
        }

        /// <summary>
        /// Packs the new count with this window into a small object and runs its update through
        /// RunOnUiThread. Updates that arrive during dispatcher shutdown are dropped.
        /// </summary>
        private void QueueStatusUpdate(string count)
        {
            OnlineCountUpdate update = new OnlineCountUpdate();
            update.Window = this;
            update.count = count;
            RunOnUiThread(new Action(update.UpdateOnlineCount));
        }

        /// <summary>
        /// Clearing the marks first matters because RecordLaunchMark only fills zero slots, and
        /// stale values from a previous launch would otherwise block new ones.
        /// </summary>
        private void StartLaunchTimeline(Stopwatch clock)
        {
            Array.Clear(this.launchMarks, 0, this.launchMarks.Length);
            this.launchTimelineClock = clock;
        }

        /// <summary>
        /// Fills every still-empty slot whose threshold the reported percent has reached, so a jump
        /// fills several at once. For example, percent 50 at 3000 ms sets the 5, 25 and 45 slots to
        /// 3000 if they were empty. Later calls never overwrite a filled slot.
        /// </summary>
        private void RecordLaunchMark(int percent, long elapsedMilliseconds)
        {
            for (int index = 0; index < LaunchMarkPercents.Length; index++)
            {
                if (this.launchMarks[index] == 0L && percent >= LaunchMarkPercents[index])
                    this.launchMarks[index] = Math.Max(1L, elapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds one log line of per-stage durations. Each reached mark is written as the gap
        /// since the previous reached mark, unreached marks print "-", and the rest of the total
        /// follows the last reached mark.
        /// </summary>
        private void LogLaunchTimeline()
        {
            LaunchTimelineClosure closure = new LaunchTimelineClosure();
            closure.Window = this;
            try
            {
                Stopwatch launchTimelineClock = this.launchTimelineClock;
                if (launchTimelineClock == null)
                    return;
                // Nulling the clock makes a second call return early, so the timeline is logged at
                // most once per StartLaunchTimeline.
                this.launchTimelineClock = null;
                long totalMilliseconds = launchTimelineClock.ElapsedMilliseconds;
                CultureInfo cultureInfo = CultureInfo.InvariantCulture;
                string[] markLabels = new string[6]
                {
                    "5%",
                    "25%",
                    "45%",
                    "65%",
                    "85%",
                    "99%"
                };
                StringBuilder stringBuilder = new StringBuilder("[LaunchTimeline] total=").Append(totalMilliseconds.ToString(cultureInfo));
                long previousMark = 0;
                for (int index = 0; index < this.launchMarks.Length; ++index)
                {
                    long launchMark = this.launchMarks[index];
                    // Worked example: a total of 5000 with marks 5%=200 and 25%=900, the rest 0,
                    // gives "5%=200 25%=700 45%=- 65%=- 85%=- 99%=-" and then a remainder of 4100.
                    stringBuilder.Append(' ').Append(markLabels[index]).Append("=").Append(launchMark == 0L ? "-" : Math.Max(0L, launchMark - previousMark).ToString(cultureInfo));
                    if (launchMark != 0L)
                        previousMark = launchMark;
                }
                stringBuilder.Append(" hangul=").Append(Math.Max(0L, totalMilliseconds - previousMark).ToString(cultureInfo));
                int logCount = 0;
                // A missing logs folder or an access error leaves the count at 0 instead of
                // aborting the line.
                try { logCount = Directory.GetFiles(Path.Combine(this.launcherFolder, "logs"), "debug-*.log", SearchOption.TopDirectoryOnly).Length; }
                catch { }
                stringBuilder.Append(" cpu=").Append(this.GetTotalRamMb().ToString(cultureInfo)).Append(" cores=").Append(Environment.ProcessorCount.ToString(cultureInfo)).Append(" logs=").Append(logCount.ToString(cultureInfo));
                // The text is stored on the closure so that the background report later reads the
                // same line that was logged.
                closure.detail = stringBuilder.ToString();
                this.AppendLauncherLog(closure.detail);
                // A launch slower than SlowLaunchMilliseconds (120 s) also sends a report,
                // run on a pool thread so it does not hold up the caller.
                if (totalMilliseconds > SlowLaunchMilliseconds)
                    Task.Run(new Action(closure.SendSlowLaunchReport));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, so the message text never reaches the
                // log.
                this.AppendLauncherLog(StringTable.aeg() + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns a display string only for the recognised status values "starting" and
        /// "primary_running", or for the outcomes "recovered_local_game" and
        /// "existing_session_attached". Anything else, or a null percent, gives null. Status is
        /// checked before outcome, so a line carrying both uses the status.
        /// </summary>
        internal static string BuildLocalizedMessage(string message, string percent)
        {
            if (string.IsNullOrEmpty(message) || percent == null)
                return null;
            string status = MainWindow.ExtractTokenAfter(message, "status=");
            if (status == "starting")
                return string.Format(CultureInfo.InvariantCulture, "Открываем игру... {0}%", percent);
            if (status == "primary_running")
                return string.Format(CultureInfo.InvariantCulture, "Игра уже открыта {0}%", percent);
            string outcome = MainWindow.ExtractTokenAfter(message, "outcome=");
            return outcome == "recovered_local_game" || outcome == "existing_session_attached" ? string.Format(CultureInfo.InvariantCulture, "Возвращаем игру в работу {0}%", percent) : null;
        }

        /// <summary>
        /// Gives the outcome token, or "outcome;proof" when a pid_proof other than "none" is
        /// present. For example, "outcome=ok verified_process_id=12 pid_proof=abc" yields "ok;abc".
        /// </summary>
        internal static string ExtractVersionIdentity(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;
            string outcome = MainWindow.ExtractTokenAfter(message, "outcome=");
            string processId = MainWindow.ExtractTokenAfter(message, "verified_process_id=");
            string runToken = MainWindow.ExtractTokenAfter(message, "verified_run_kind=");
            if (outcome == null)
                return null;
            long result;
            // A missing process id is read as "0" and passes, while a value that is present but
            // non-numeric or negative rejects the whole message.
            if (!long.TryParse(processId ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out result) || result < 0L)
                return null;
            // The outcome "existing_client_running" is accepted only together with
            // verified_run_kind=client_jvm.
            if (string.Equals(outcome, "existing_client_running", StringComparison.Ordinal) && runToken != "client_jvm")
                return null;
            string pidProof = MainWindow.ExtractTokenAfter(message, "pid_proof=");
            return pidProof != null && pidProof != "none" ? outcome + ";" + pidProof : outcome;
        }

        /// <summary>
        /// Uses the first ordinal occurrence of the marker, even inside a longer key, and takes
        /// text up to the next space or the end. A marker followed directly by a space or the end
        /// of the text gives an empty string, not null.
        /// </summary>
        private static string ExtractTokenAfter(string text, string marker)
        {
            int markerIndex = text.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
                return null;
            int startIndex = markerIndex + marker.Length;
            int valueEnd = text.IndexOf(' ', startIndex);
            if (valueEnd < 0)
                valueEnd = text.Length;
            return text.Substring(startIndex, valueEnd - startIndex);
        }

        private void RunOnUiThread(Action action)
        {
            SafeDispatchAction dispatchAction = new SafeDispatchAction();
            dispatchAction.Window = this;
            dispatchAction.action = action;
            // A null action, or one queued after the dispatcher began shutting down, is silently
            // dropped.
            if (dispatchAction.action == null || this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished)
                return;
            Action invoke = new Action(dispatchAction.InvokeIfAlive);
            // On the UI thread the action runs synchronously before this method returns. From
            // other threads it is queued and runs later.
            if (this.Dispatcher.CheckAccess())
                invoke();
            else
                this.Dispatcher.BeginInvoke(invoke);
        }

        /// <summary>
        /// Each client decompresses gzip and deflate responses, allows ten minutes per request and
        /// sends a fixed User-Agent header.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            return new HttpClient(new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            {
                Timeout = TimeSpan.FromMinutes(10.0),
                DefaultRequestHeaders = { { "User-Agent", "Mozilla/5.0" } }
            };
        }

        /// <summary>
        /// Recreates the shared client lazily if the field has been left null.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            if (this.httpClient == null)
            {
                this.httpClient = CreateHttpClient();
            }
            return this.httpClient;
        }

        /// <summary>
        /// Errors from disposing the old client are ignored, and a fresh client is always installed
        /// afterwards. Only httpClient is replaced, not skinHttpClient.
        /// </summary>
        private void ResetHttpClient()
        {
            try { this.httpClient?.Dispose(); }
            catch { }
            this.httpClient = CreateHttpClient();
        }

        /// <summary>
        /// Seals the text for the incident channel. 64 random bytes are split into an AES key (the
        /// first 32) and an HMAC key (the last 32), and the whole 64 are wrapped with
        /// RSA-OAEP-SHA256. The package is the wrapped key, the IV, the ciphertext and a 32-byte
        /// HMAC-SHA256 over everything before it, Base64 under a "v4:" prefix. Any failure returns
        /// an empty string.
        /// </summary>
        private static string EncryptPayload(string payload)
        {
            try
            {
                using (RSACng key = new RSACng())
                {
                    using (Aes aes = Aes.Create())
                    {
                        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                        {
                            key.FromXmlString(IncidentChannelPublicKeyXml);
                            byte[] data = new byte[64];
                            generator.GetBytes(data);
                            byte[] key1 = new byte[32];
                            byte[] key2 = new byte[32];
                            Buffer.BlockCopy(data, 0, key1, 0, 32);
                            Buffer.BlockCopy(data, 32, key2, 0, 32);
                            aes.Key = key1;
                            aes.GenerateIV();
                            char[] chars = (payload ?? string.Empty).ToCharArray();
                            int count = Encoding.UTF8.GetByteCount(chars);
                            // Input is capped at 16384 UTF-8 bytes. With a full buffer the encoder
                            // stops at a whole character, so bytesUsed, not the buffer length, is
                            // what gets encrypted.
                            byte[] bytes = new byte[Math.Min(count, 16384)];
                            int charsUsed;
                            int bytesUsed;
                            bool completed;
                            Encoding.UTF8.GetEncoder().Convert(chars, 0, chars.Length, bytes, 0, bytes.Length, true, out charsUsed, out bytesUsed, out completed);
                            byte[] cipherBytes;
                            using (ICryptoTransform encryptor = aes.CreateEncryptor())
                            {
                                cipherBytes = encryptor.TransformFinalBlock(bytes, 0, bytesUsed);
                            }
                            byte[] encryptedKeyMaterial = key.Encrypt(data, RSAEncryptionPadding.OaepSHA256);
                            // The extra 32 bytes at the end are reserved for the HMAC written
                            // below.
                            byte[] package = new byte[encryptedKeyMaterial.Length + aes.IV.Length + cipherBytes.Length + 32];
                            Buffer.BlockCopy(encryptedKeyMaterial, 0, package, 0, encryptedKeyMaterial.Length);
                            Buffer.BlockCopy(aes.IV, 0, package, encryptedKeyMaterial.Length, aes.IV.Length);
                            Buffer.BlockCopy(cipherBytes, 0, package, encryptedKeyMaterial.Length + aes.IV.Length, cipherBytes.Length);
                            using (HMACSHA256 hmacsha256 = new HMACSHA256(key2))
                            {
                                Buffer.BlockCopy(hmacsha256.ComputeHash(package, 0, package.Length - 32), 0, package, package.Length - 32, 32);
                            }
                            // The key material is zeroed once the package is built, though only on
                            // the success path.
                            Array.Clear(data, 0, data.Length);
                            Array.Clear(key1, 0, key1.Length);
                            Array.Clear(key2, 0, key2.Length);
                            return "v4:" + Convert.ToBase64String(package);
                        }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Resets the full list to the single built-in client entry, which is marked installed
        /// without checking disk. That entry is then passed to ApplyVersionFilter as the candidate
        /// selection.
        /// </summary>
        private void LoadVersionList()
        {
            this.allLauncherVersions.Clear();
            this.allLauncherVersions.Add(new LauncherVersionItem()
            {
                Id = GarleRenVersionId,
                DisplayName = StringTable.yv(),
                Type = "client",
                TypeLabel = "РЕЛИЗ",
                SecondaryText = "GarleRen 1.12.2",
                IsGarleRenClient = true,
                IsInstalled = true
            });
            this.VersionFilterComboBox.ItemsSource = new string[] { "Tümü", "Kurulu", "Release", "OptiFine", "GarleRen", "Snapshot", "Diğer" };
            // The names are the ones MatchesVersionFilter tests. Index 2 is "Release" (releases and
            // every OptiFine build) in the list above, so changing the list order changes the
            // default filter.
            this.VersionFilterComboBox.SelectedIndex = 2;
            this.ApplyVersionFilter(this.allLauncherVersions[0]);
        }

        /// <summary>
        /// Collects every href containing "OptiFine" and ending in .jar or .zip, HTML-decodes it
        /// and then URL-unescapes it. Duplicates are removed case-insensitively, and links whose
        /// name fails the version pattern are skipped. An empty or blank page gives an empty list.
        /// </summary>
        private List<LauncherVersionItem> ParseOptiFineDownloads(string html)
        {
            List<LauncherVersionItem> launcherVersionItemList = new List<LauncherVersionItem>();
            if (string.IsNullOrWhiteSpace(html))
                return launcherVersionItemList;
            HashSet<string> seenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in Regex.Matches(html, "href\\s*=\\s*\"(?<href>[^\"]*OptiFine[^\"]*?(?:\\.jar|\\.zip))\"", RegexOptions.IgnoreCase))
            {
                string decodedHref = WebUtility.HtmlDecode(match.Groups["href"].Value);
                string fileName = Uri.UnescapeDataString(decodedHref ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(fileName) && seenFileNames.Add(fileName))
                {
                    // The pattern is not anchored, so text before "OptiFine_" is allowed. Only the
                    // single edition letters listed are accepted, and the patch must be digits or
                    // "pre" plus digits.
                    Match nameMatch = Regex.Match(fileName, "OptiFine_(?<mc>[0-9]+\\.[0-9]+(?:\\.[0-9]+)?(?:[A-Za-z0-9._-]*)?)_(?:HD|Minecraft)_(?<ft>U|L|I|M|K|J|C|B)_(?<patch>(?<pre>pre)[0-9]+|[0-9]+)", RegexOptions.IgnoreCase);
                    if (nameMatch.Success)
                    {
                        string baseVersion = nameMatch.Groups["mc"].Value;
                        string patch = nameMatch.Groups["patch"].Value.Replace('_', ' ');
                        bool isPreview = nameMatch.Groups["pre"].Success;
                        // A "preN" patch becomes "preview N" of the Dev kind. For example,
                        // OptiFine_1.12.2_HD_U_pre3 gives the id "1.12.2-OptiFine-Dev_preview 3".
                        string patchLabel = Regex.Replace(patch, "^pre(?=\\d)", "preview ");
                        // For example, "OptiFine_1.12.2_HD_U_3" gives the id "1.12.2-OptiFine_3",
                        // the display name "1.12.2 OptiFine 3" and the base version "1.12.2".
                        string id = baseVersion + "-OptiFine_" + patchLabel;
                        if (isPreview)
                            id = baseVersion + "-OptiFine-Dev_" + patchLabel;
                        // The whole unescaped name is escaped again as one path segment under
                        // OptiFineBaseUrl. The same URL is used for both Url and the download page
                        // field.
                        string followLinkDownload = OptiFineBaseUrl + Uri.EscapeDataString(fileName);
                        launcherVersionItemList.Add(new LauncherVersionItem()
                        {
                            Id = id,
                            DisplayName = baseVersion + " OptiFine " + patch,
                            Type = "release",
                            TypeLabel = isPreview ? "OPTIFINE-DEV" : "ОФИЦИАЛЬНО",
                            SecondaryText = isPreview ? "Preview-версия OptiFine" : "Официальный сайт OptiFine",
                            Url = followLinkDownload,
                            IsGarleRenClient = false,
                            IsOptiFine = true,
                            BaseVersionId = baseVersion,
                            OptiFineFileName = fileName,
                            OptiFineDownloadPageUrl = followLinkDownload
                        });
                    }
                }
            }
            return launcherVersionItemList;
        }

        /// <summary>
        /// Reads the "versions" array of a profile document. An entry is kept only when it has an
        /// id and a jsonUrl, both validators accept it, and its id has not appeared before,
        /// ignoring case.
        /// </summary>
        private List<LauncherVersionItem> ParseRemoteProfiles(string json)
        {
            List<LauncherVersionItem> launcherVersionItemList = new List<LauncherVersionItem>();
            if (string.IsNullOrWhiteSpace(json))
                return launcherVersionItemList;
            try
            {
                Dictionary<string, object> root = this.AsDictionary(this.jsonSerializer.DeserializeObject(json));
                List<object> versions = this.ToObjectList(MainWindow.GetValueOrNull(root, "versions"));
                HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object versionObject in versions)
                {
                    Dictionary<string, object> entry = this.AsDictionary(versionObject);
                    string id = MainWindow.GetStringValue(entry, "id");
                    string name = MainWindow.GetStringValue(entry, "name");
                    string type = MainWindow.GetStringValue(entry, "type");
                    string typeLabel = MainWindow.GetStringValue(entry, "quiltTypeLabel");
                    string remoteGameVersion = MainWindow.GetStringValue(entry, "baseVersionId");
                    string jsonUrl = MainWindow.GetStringValue(entry, "jsonUrl");
                    string remoteVersionPayload = MainWindow.GetStringValue(entry, "jsonPayload");
                    string gameDirectory = MainWindow.GetStringValue(entry, "gameDirectory");
                    if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(jsonUrl) && MainWindow.IsValidProfileName(id) && MainWindow.IsTrustedHttpsUrl(jsonUrl) && seenIds.Add(id))
                    {
                        // The defaults are applied in order, so an entry with only id and jsonUrl
                        // gets the name = id, the type "release" and the label "RELEASE".
                        if (string.IsNullOrWhiteSpace(name))
                            name = id;
                        if (string.IsNullOrWhiteSpace(type))
                            type = "release";
                        if (string.IsNullOrWhiteSpace(typeLabel))
                            typeLabel = type.ToUpperInvariant();
                        LauncherVersionItem launcherVersionItem = new LauncherVersionItem()
                        {
                            Id = id,
                            DisplayName = name,
                            Type = type,
                            TypeLabel = typeLabel,
                            SecondaryText = MainWindow.GetStringValue(entry, "baseVersionId"),
                            Url = jsonUrl,
                            IsGarleRenClient = false,
                            IsOptiFine = false,
                            IsRemoteProfile = true,
                            BaseVersionId = remoteGameVersion,
                            RemoteProfileSourceUrl = remoteVersionPayload,
                            RemoteProfileJsonUrl = jsonUrl,
                            RemoteProfileGameDirectory = gameDirectory,
                            RemoteMods = this.ParseRemoteMods(this.ToObjectList(MainWindow.GetValueOrNull(entry, "mods")))
                        };
                        // Without a baseVersionId the secondary line reads "QuiltLoader".
                        if (string.IsNullOrWhiteSpace(launcherVersionItem.SecondaryText))
                            launcherVersionItem.SecondaryText = "QuiltLoader";
                        launcherVersionItemList.Add(launcherVersionItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs partway through, the entries already added are kept and
                // returned after this log line, not discarded.
                AppendLauncherLog("[Версии] Ошибка чтения кэша удалённых версий клиентов: " + ex.Message);
            }
            return launcherVersionItemList;
        }
    }
}
