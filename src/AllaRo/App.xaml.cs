/*
 * The App class starts the launcher and runs its integrity checks. If the precheck fails for an
 * elevated launch, it first tries to relaunch itself lowered, then through a shell program;
 * failing both, it reports and exits with code 6. Only after the path check passes and the module
 * scanner starts does it show the loading screen, start background music, poll the online player
 * count and run a periodic blocked-path scan. Update and virtual-environment checks then run
 * asynchronously and can still shut the app down. Music is extracted from embedded resources into
 * a versioned per-user cache, and every diagnostic goes through WriteLauncherLog, which writes to
 * a size-capped, rotated log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Win32;
using StringTable = App.Strings.StringTable;

namespace AllaRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Size cap of 8 * 1024 * 1024 = 8,388,608 bytes. It is both the point at which the live
        /// log rotates and the most a rotated backup keeps.
        /// </summary>
        private const long MaxLauncherLogBytes = 8L * 1024 * 1024;
        /// <summary>
        /// Rotated backups sit beside the live log with numeric suffixes 1 and 2, so at most three
        /// log files exist at once.
        /// </summary>
        private const int MaxLauncherLogBackups = 2;

        /// <summary>
        /// Per-user folder under roaming application data. WriteLauncherLog and SanitizeLogLine
        /// build the same path on their own, so all three must stay in step.
        /// </summary>
        private readonly string launcherSettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.CachedText1678());

        /// <summary>
        /// Settings file for volume, mute and track. It is read by LoadMusicSettings and rewritten
        /// in full by SaveMusicSettings.
        /// </summary>
        private readonly string launcherMusicSettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.CachedText1678(),
            StringTable.CachedText1870());

        /// <summary>
        /// 32 * 1024 = 32,768 bytes. IsUsableMusicFile rejects any cached or freshly extracted
        /// track smaller than this.
        /// </summary>
        private const long LauncherBackgroundMusicMinimumBytes = 32L * 1024L;
        /// <summary>
        /// Volume on the MediaPlayer scale of 0 to 1. ClampVolume also returns it for NaN or
        /// infinite input.
        /// </summary>
        private const double DefaultLauncherBackgroundMusicVolume = 0.35;
        private const int DefaultLauncherBackgroundMusicTrackIndex = 0;

        private double launcherBackgroundMusicVolume = DefaultLauncherBackgroundMusicVolume;
        private MediaPlayer launcherBackgroundMusicPlayer;
        private string launcherBackgroundMusicTempPath;
        /// <summary>
        /// Index into LauncherBackgroundMusicTracks. GetSelectedTrack puts it back to the default
        /// whenever it falls out of range.
        /// </summary>
        private int launcherBackgroundMusicTrackIndex;
        private bool launcherBackgroundMusicMuted;
        /// <summary>
        /// Set on the first call to ShowSecurityShutdown, so later detections neither report again
        /// nor show a second dialog.
        /// </summary>
        private bool securityShutdownShown;
        /// <summary>
        /// Stops overlapping scans: the tick handler awaits a background scan that may outlast the
        /// 5-second interval, and later ticks return at once while it runs.
        /// </summary>
        private bool cheatCheckRunning;
        private DispatcherTimer cheatCheckTimer;
        private DispatcherTimer playerCountTimer;
        /// <summary>
        /// Lets UpdateCheatCheckInterval ignore calls made before StartCheatCheckTimer has created
        /// the timer.
        /// </summary>
        private bool cheatCheckTimerStarted;

        internal const string ApplicationUserModelId = "GarleRen.Launcher";

        /// <summary>
        /// Native shell32 call that sets the explicit AppUserModelID for this process. OnStartup
        /// wraps it in a try so any failure is ignored.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        /// <summary>
        /// Raised with the new count text after every refresh, including the fallback text on
        /// failure. It is static, so subscribers need no reference to the App instance.
        /// </summary>
        public static event Action<string> OnlinePlayerCountUpdated;

        public static string BCID { get; private set; }
        public static string CurrentUser { get; private set; }

        /// <summary>
        /// Holds the last count text shown. It starts as a placeholder and is replaced after each
        /// refresh.
        /// </summary>
        public static string OnlinePlayerCount { get; private set; } = StringTable.CachedText1871();
        /// <summary>
        /// One client shared by every player-count request, with a 15-second timeout.
        /// StartPlayerCountTimer adds its user agent only once.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Fixed description of one embedded track. Id is what the settings file stores, FileName
        /// names the cached copy, ResourcePath builds the pack URI, and AssetVersion is written
        /// beside the cached copy to decide whether it must be extracted again.
        /// </summary>
        private sealed class LauncherTrack
        {
            public LauncherTrack(string id, string displayName, string fileName, string resourcePath, string assetVersion)
            {
                Id = id;
                DisplayName = displayName;
                FileName = fileName;
                ResourcePath = resourcePath;
                AssetVersion = assetVersion;
            }

            public string Id { get; private set; }
            public string DisplayName { get; private set; }
            public string FileName { get; private set; }
            public string ResourcePath { get; private set; }
            public string AssetVersion { get; private set; }
        }

        /// <summary>
        /// Index 0 is the default track. ToggleLauncherBackgroundMusicTrack steps through this
        /// array in order and wraps at the end.
        /// </summary>
        private static readonly LauncherTrack[] LauncherBackgroundMusicTracks = new[]
        {
            new LauncherTrack(
                StringTable.CachedText1872(),
                StringTable.CachedText1873(),
                StringTable.CachedText1874(),
                StringTable.CachedText1875(),
                StringTable.CachedText1876()),
            new LauncherTrack(
                StringTable.CachedText1877(),
                StringTable.CachedText1878(),
                StringTable.CachedText1879(),
                StringTable.CachedText1880(),
                StringTable.CachedText1881()),
            new LauncherTrack(
                StringTable.CachedText1235(),
                StringTable.CachedText1882(),
                StringTable.CachedText1883(),
                StringTable.CachedText1884(),
                StringTable.CachedText1885())
        };

        /// <summary>
        /// Starts a program from the Windows folder with this launcher's path as its argument, and
        /// returns true only when a process object came back. A marker file in the temp folder
        /// limits attempts to one every 30 seconds, so a relaunched copy that fails the same way
        /// reports and exits instead of looping. Any exception also yields false.
        /// </summary>
        private static bool TryRelaunchThroughShell()
        {
            try
            {
                string launcherPath = Assembly.GetExecutingAssembly().Location;
                string shellPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.CachedText1749());
                // A path containing a double quote is refused before it goes into the argument
                // string, as are an empty path and a missing launcher or shell file.
                if (string.IsNullOrEmpty(launcherPath) || launcherPath.IndexOf('"') >= 0 || !File.Exists(launcherPath) || !File.Exists(shellPath))
                {
                    return false;
                }
                string markerPath = Path.Combine(Path.GetTempPath(), StringTable.CachedText1750());
                if (File.Exists(markerPath))
                {
                    // Age of the marker is measured from its last write time. Written 12 s ago, 12
                    // < 30 gives false; written 45 s ago, the relaunch goes ahead and the marker
                    // is rewritten.
                    if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(markerPath)).TotalSeconds < 30)
                    {
                        return false;
                    }
                }
                // The marker is written before the process starts, so the child sees it as fresh
                // if it also ends up here.
                File.WriteAllText(markerPath, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = shellPath;
                startInfo.Arguments = StringTable.CachedText86() + launcherPath + StringTable.CachedText86();
                // With UseShellExecute false the file is run directly as an executable.
                startInfo.UseShellExecute = false;
                using (Process process = Process.Start(startInfo))
                {
                    // Disposing the Process object only releases this instance's handle; the
                    // started process keeps running while this one shuts down.
                    return process != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters here. The elevation precheck and the path check both run before
        /// base.OnStartup, any window, music or timer, so a failed check exits without the UI ever
        /// appearing.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            List<string> startNotes;
            try
            {
                // Failure to set the app model ID is not fatal; the exception is swallowed and
                // startup continues.
                SetCurrentProcessExplicitAppUserModelID(StringTable.CachedText1751());
            }
            catch { }
            Integrity.HostEnvironment.ReadElevationType();
            Integrity.LaunchPrecheck.PrecheckFailure level;
            if (!Integrity.LaunchPrecheck.Passes(out level))
            {
                // Only the Elevated and Integrity failure levels qualify for a relaunch; any other
                // level goes straight to the report and exit below.
                bool elevatedLaunch = level == Integrity.LaunchPrecheck.PrecheckFailure.Elevated || level == Integrity.LaunchPrecheck.PrecheckFailure.Integrity;
                // First choice is a lowered relaunch, tried only from a UAC-elevated instance that
                // is not itself a lowered child. When it succeeds, this instance exits with code 0
                // and the child carries on.
                if (elevatedLaunch && !Integrity.HostEnvironment.IsLoweredInstance
                    && Integrity.HostEnvironment.IsUacElevated()
                    && Integrity.HostEnvironment.RelaunchLowered(WriteLauncherLog))
                {
                    Shutdown(0);
                    return;
                }
                // Second choice is the shell relaunch, also skipped for a lowered child; its
                // 30-second marker stops repeated attempts.
                if (elevatedLaunch && !Integrity.HostEnvironment.IsLoweredInstance && TryRelaunchThroughShell())
                {
                    Shutdown(0);
                    return;
                }
                // The report carries the numeric failure level and two yes/no flags: whether this
                // is the lowered instance and whether it is UAC-elevated.
                Integrity.ReportClient.SendReport(
                    StringTable.CachedText1752(),
                    StringTable.CachedText1753() + ((int)level).ToString(CultureInfo.InvariantCulture) + StringTable.CachedText1754()
                    + (Integrity.HostEnvironment.IsLoweredInstance ? StringTable.CachedText1756() : StringTable.CachedText1755())
                    + StringTable.CachedText1757()
                    + (Integrity.HostEnvironment.IsUacElevated() ? StringTable.CachedText1756() : StringTable.CachedText1755()),
                    WriteLauncherLog,
                    4000);
                MessageBox.Show(
                    StringTable.CachedText1758(),
                    StringTable.CachedText1759(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 6 is used by every integrity failure at startup here: the precheck,
                // the path check and the module scanner callback.
                Shutdown(6);
                return;
            }

            // The log sink is handed over before CheckAtStart, so notes from the check itself
            // reach the launcher log.
            Integrity.PathSafety.SetLog(WriteLauncherLog);
            startNotes = new List<string>();

            // The callback logs every note but keeps only the first 8 for the report; with 10
            // notes, notes 9 and 10 are logged but not reported.
            if (!Integrity.PathSafety.CheckAtStart(delegate(string note)
            {
                try
                {
                    if (startNotes.Count < 8)
                    {
                        startNotes.Add(note);
                    }
                }
                catch { }
                WriteLauncherLog(note);
            }))
            {
                // The last Win32 error is read here, right after the check, before the log write
                // or a later native call can overwrite it.
                int lastError = Marshal.GetLastWin32Error();
                WriteLauncherLog(StringTable.CachedText1760());

                // The report joins the kept notes, or uses a fallback text when there are none,
                // after the Win32 error code.
                Integrity.ReportClient.SendReport(
                    StringTable.CachedText1761(),
                    StringTable.CachedText1762() + lastError.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText1763() + (startNotes.Count == 0 ? StringTable.CachedText69() : string.Join(StringTable.CachedText1764(), startNotes.ToArray())),
                    WriteLauncherLog,
                    4000);

                MessageBox.Show(
                    StringTable.CachedText1765(),
                    StringTable.CachedText1759(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Shutdown(6);
                return;
            }

            // Set before Start so the scanner can refresh its vendor list from its very first
            // scan.
            Integrity.ModuleScanner.RemoteVendorRefresh = delegate
            {
                return Integrity.VendorListRefresh.Run(WriteLauncherLog, 4000);
            };
            // The second delegate is the scanner's failure handler: it logs, reports, shows the
            // antivirus warning and exits with code 6. The dispatcher Shutdown runs only if
            // Environment.Exit throws instead of ending the process.
            Integrity.ModuleScanner.Start(WriteLauncherLog, delegate(string reason, string resolvedParent)
            {
                try
                {
                    WriteLauncherLog(StringTable.CachedText3651() + reason);
                }
                catch { }
                Integrity.ReportClient.SendReport(
                    StringTable.CachedText3652(),
                    StringTable.CachedText3615() + reason + StringTable.CachedText3616() + resolvedParent,
                    WriteLauncherLog,
                    2500);
                Integrity.AntivirusGuard.ShowWarning(reason);
                try
                {
                    Environment.Exit(6);
                }
                catch { }
                try
                {
                    Dispatcher.Invoke(() => Shutdown(6));
                }
                catch { }
            });

            // Set before the network work started below: the vendor list refresh and the
            // player-count requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;

            // Runs in the background without being awaited, with 8000 where the scanner hook above
            // passes 4000.
            _ = Task.Run(() => Integrity.VendorListRefresh.Run(WriteLauncherLog, 8000));

            // Called only after the checks, so Startup event handlers run only once the checks
            // have passed.
            base.OnStartup(e);

            CurrentUser = Environment.UserName;
            BCID = StringTable.CachedText1766();

            // The Exit handler stops the music and removes its temporary file when the app ends.
            RegisterExitHandler();
            // Settings must load before the music starts, so playback uses the saved track and
            // volume.
            LoadMusicSettings();
            StartPlayerCountTimer();

            StartCheatCheckTimer();
            LoadingScreen loadingScreen = new LoadingScreen();
            loadingScreen.Show();
            // Queued at Background priority, so the loading screen can render before the track is
            // extracted and opened.
            Dispatcher.BeginInvoke(new Action(StartLauncherBackgroundMusic), DispatcherPriority.Background);

            // Not awaited: the update and environment checks run while the loading screen is up.
            _ = RunStartupChecksAsync();
        }

        /// <summary>
        /// Runs the update check, then the unsupported-environment check, then virtual-environment
        /// detection, and stops at the first one that ends the run. A true result from the update
        /// checker means it handled things and no further checks run.
        /// </summary>
        private async Task RunStartupChecksAsync()
        {
            bool updateHandled = await Integrity.UpdateChecker.RunUpdateCheck(WriteLauncherLog);
            if (updateHandled)
            {
                return;
            }

            bool environmentUnsupported = await IsEnvironmentUnsupportedAsync();
            if (environmentUnsupported)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        StringTable.CachedText1886(),
                        StringTable.CachedText1887(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    Shutdown();
                });
                return;
            }

            // The registry and WMI queries can be slow, so they run off the UI thread.
            if (await Task.Run(new Func<bool>(DetectVirtualEnvironment)))
            {
                // The dialog and Shutdown go through the dispatcher so they run on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    ShowVirtualDetectedWindow();
                    Shutdown();
                });
            }
        }

        private async Task<bool> IsEnvironmentUnsupportedAsync()
        {
            await Task.CompletedTask;
            return false;
        }

        /// <summary>
        /// Returns true at the first hit, in this order: marker text in registry values, existence
        /// of listed registry keys, marker text in WMI properties, then listed files or folders.
        /// Any exception from a step yields false. Values are lowercased before an ordinal
        /// Contains, so a marker with an uppercase letter never matches.
        /// </summary>
        private bool DetectVirtualEnvironment()
        {
            string[] remoteMarkers = new[]
            {
                StringTable.CachedText938(),
                StringTable.CachedText1767(),
                StringTable.CachedText1768(),
                StringTable.CachedText1769(),
                StringTable.CachedText1770(),
                StringTable.CachedText1771(),
                StringTable.CachedText1772(),
                StringTable.CachedText1773(),
                StringTable.CachedText1774(),
                StringTable.CachedText1775(),
                StringTable.CachedText1776(),
                StringTable.CachedText1777(),
                StringTable.CachedText1778()
            };

            try
            {
                if (RegistryValueContainsMarker(remoteMarkers, StringTable.CachedText1779(),
                    StringTable.CachedText1780(), StringTable.CachedText1781(), StringTable.CachedText1782(), StringTable.CachedText1783(), StringTable.CachedText1784(), StringTable.CachedText1785()))
                {
                    return true;
                }
                if (RegistryValueContainsMarker(remoteMarkers, StringTable.CachedText1786(), StringTable.CachedText1787(), StringTable.CachedText1788()))
                {
                    return true;
                }
                if (AnyRegistryKeyExists(
                    StringTable.CachedText1789(),
                    StringTable.CachedText1790(),
                    StringTable.CachedText1791(),
                    StringTable.CachedText1792(),
                    StringTable.CachedText1793(),
                    StringTable.CachedText1794(),
                    StringTable.CachedText1795(),
                    StringTable.CachedText1796(),
                    StringTable.CachedText1797(),
                    StringTable.CachedText1798(),
                    StringTable.CachedText1799()))
                {
                    return true;
                }
                if (WmiPropertyContainsMarker(StringTable.CachedText1800(), remoteMarkers, StringTable.CachedText1801(), StringTable.CachedText1802())
                    || WmiPropertyContainsMarker(StringTable.CachedText1803(), remoteMarkers, StringTable.CachedText1801(), StringTable.CachedText1804(), StringTable.CachedText1805(), StringTable.CachedText1806(), StringTable.CachedText1807())
                    || WmiPropertyContainsMarker(StringTable.CachedText1808(), remoteMarkers, StringTable.CachedText1801(), StringTable.CachedText1809())
                    || WmiPropertyContainsMarker(StringTable.CachedText1810(), remoteMarkers, StringTable.CachedText1802(), StringTable.CachedText1811())
                    || WmiPropertyContainsMarker(StringTable.CachedText1812(), remoteMarkers, StringTable.CachedText1804(), StringTable.CachedText1813()))
                {
                    return true;
                }
                if (AnyVirtualizationFileExists())
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Opens the subkey under HKLM, where a missing key gives false. Each named value is read,
        /// with null turned into empty text, and lowercased. For example, a value "Foo Bar" becomes
        /// "foo bar", which the marker "bar" matches but "Bar" does not.
        /// </summary>
        private static bool RegistryValueContainsMarker(string[] markers, string subKey, params string[] valueNames)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    foreach (string valueName in valueNames)
                    {
                        string value = (key.GetValue(valueName)?.ToString() ?? string.Empty).ToLowerInvariant();
                        if (markers.Any(value.Contains))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Each key is opened in its own try, so an access error on one key does not stop the check
        /// of the rest. The first key that opens gives true.
        /// </summary>
        private static bool AnyRegistryKeyExists(params string[] subKeys)
        {
            foreach (string subKey in subKeys)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (key != null)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Queries all instances of the class and tests each named property on each instance
        /// against the markers in the same lowercase way. A query or access error gives false.
        /// </summary>
        private static bool WmiPropertyContainsMarker(string className, string[] markers, params string[] propertyNames)
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(StringTable.CachedText1814() + className))
                {
                    using (System.Management.ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (System.Management.ManagementObject instance in results)
                        {
                            foreach (string propertyName in propertyNames)
                            {
                                string value = (instance[propertyName]?.ToString() ?? string.Empty).ToLowerInvariant();
                                if (markers.Any(value.Contains))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Builds paths under Program Files, Program Files (x86) and the Windows folder. A path
        /// counts as a hit if it exists either as a folder or as a file.
        /// </summary>
        private static bool AnyVirtualizationFileExists()
        {
            string windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var roots = new[]
            {
                Path.Combine(programFiles, StringTable.CachedText1815(), StringTable.CachedText1816()),
                Path.Combine(programFilesX86, StringTable.CachedText1815(), StringTable.CachedText1816()),
                Path.Combine(programFiles, StringTable.CachedText1817(), StringTable.CachedText1818()),
                Path.Combine(programFilesX86, StringTable.CachedText1817(), StringTable.CachedText1818()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1820()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1821()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1822()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1823()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1824()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1825()),
                Path.Combine(windowsFolder, StringTable.CachedText306(), StringTable.CachedText1819(), StringTable.CachedText1826())
            };
            return roots.Any(path => Directory.Exists(path) || File.Exists(path));
        }

        /// <summary>
        /// ShowDialog blocks until the window closes; the caller shuts down right after.
        /// </summary>
        private void ShowVirtualDetectedWindow()
        {
            var window = new VirtualDetectedWindow();
            window.ShowDialog();
        }


        private void RegisterExitHandler()
        {
            Exit += new ExitEventHandler(OnApplicationExit);
        }

        /// <summary>
        /// Public entry point, used at startup and after each track change. It stops any current
        /// player, removes two older cached files, extracts the selected track if needed and plays
        /// it. A missing file is logged, and any exception is logged by its message only.
        /// </summary>
        public void StartLauncherBackgroundMusic()
        {
            try
            {
                StopLauncherBackgroundMusic();
                DeleteLegacyMusicFiles();

                LauncherTrack selectedTrack = GetSelectedTrack();
                string musicPath = PrepareTrackFile(selectedTrack);

                if (string.IsNullOrWhiteSpace(musicPath))
                {
                    WriteLauncherLog(StringTable.CachedText1827());
                    return;
                }

                PlayLauncherBackgroundMusic(musicPath);
            }
            catch (Exception ex)
            {
                WriteLauncherLog(StringTable.CachedText1828() + ex.Message);
            }
        }

        /// <summary>
        /// Removes two fixed file names from the music cache folder. Each delete is quiet and logs
        /// its own outcome.
        /// </summary>
        private void DeleteLegacyMusicFiles()
        {
            try
            {
                string musicFolder = Path.Combine(launcherSettingsFolder, StringTable.CachedText1829());
                DeleteFileQuietly(Path.Combine(musicFolder, StringTable.CachedText1830()));
                DeleteFileQuietly(Path.Combine(musicFolder, StringTable.CachedText1831()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes a new player each time and applies volume before opening the file. Playback starts
        /// in MediaOpened, since Open only begins loading. MediaEnded seeks back to zero and plays
        /// again, so the track loops until StopLauncherBackgroundMusic closes the player.
        /// </summary>
        private void PlayLauncherBackgroundMusic(string musicPath)
        {
            try
            {
                launcherBackgroundMusicPlayer = new MediaPlayer();
                ApplyMusicVolume();
                launcherBackgroundMusicPlayer.MediaOpened += delegate
                {
                    try
                    {
                        launcherBackgroundMusicPlayer.Position = TimeSpan.Zero;
                        launcherBackgroundMusicPlayer.Play();
                        WriteLauncherLog(StringTable.CachedText3653() + musicPath);
                    }
                    catch (Exception ex)
                    {
                        WriteLauncherLog(StringTable.CachedText3654() + ex.Message);
                    }
                };

                launcherBackgroundMusicPlayer.MediaFailed += delegate(object _, ExceptionEventArgs args)
                {
                    string error = args.ErrorException != null ? args.ErrorException.Message : StringTable.CachedText3655();
                    WriteLauncherLog(StringTable.CachedText3656() + error);
                };

                launcherBackgroundMusicPlayer.MediaEnded += delegate
                {
                    try
                    {
                        launcherBackgroundMusicPlayer.Position = TimeSpan.Zero;
                        launcherBackgroundMusicPlayer.Play();
                    }
                    catch
                    {
                    }
                };

                launcherBackgroundMusicPlayer.Open(new Uri(musicPath, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                WriteLauncherLog(StringTable.CachedText1832() + ex.Message);
            }
        }

        /// <summary>
        /// A file counts as usable only if it exists and is at least 32,768 bytes. A 20,000-byte
        /// file fails, and any I/O error also gives false.
        /// </summary>
        private bool IsUsableMusicFile(string filePath)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(filePath)
                    && File.Exists(filePath)
                    && new FileInfo(filePath).Length >= LauncherBackgroundMusicMinimumBytes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Repairs the index before use, so with 3 tracks a saved index of 5 becomes 0. Because it
        /// changes the field, even the name getter and SaveMusicSettings can reset the index.
        /// </summary>
        private LauncherTrack GetSelectedTrack()
        {
            if (launcherBackgroundMusicTrackIndex < 0 || launcherBackgroundMusicTrackIndex >= LauncherBackgroundMusicTracks.Length)
            {
                launcherBackgroundMusicTrackIndex = DefaultLauncherBackgroundMusicTrackIndex;
            }

            return LauncherBackgroundMusicTracks[launcherBackgroundMusicTrackIndex];
        }

        /// <summary>
        /// A cached copy is reused only if it is large enough and its sidecar file holds the
        /// track's current AssetVersion. Otherwise the embedded resource is copied to a unique
        /// temporary file, checked for size, moved over the cached name, and the version written
        /// last. If the version write fails after the move, the version no longer matches and the
        /// next start extracts again. The finally block removes any temporary file left behind.
        /// </summary>
        private string PrepareTrackFile(LauncherTrack suppliedTrack)
        {
            if (suppliedTrack == null)
            {
                return null;
            }

            string musicFolder = Path.Combine(launcherSettingsFolder, StringTable.CachedText1829());
            string cachedMusicPath = Path.Combine(musicFolder, suppliedTrack.FileName);
            string cachedMusicVersionPath = cachedMusicPath + StringTable.CachedText1833();
            string temporaryMusicPath = null;

            try
            {
                if (IsUsableMusicFile(cachedMusicPath)
                    && IsCachedVersionCurrent(cachedMusicVersionPath, suppliedTrack.AssetVersion))
                {
                    WriteLauncherLog(StringTable.CachedText1834() + suppliedTrack.Id);
                    return cachedMusicPath;
                }

                Directory.CreateDirectory(musicFolder);
                temporaryMusicPath = cachedMusicPath + StringTable.CachedText152() + Guid.NewGuid().ToString(StringTable.CachedText5()) + StringTable.CachedText1835();

                // The pack URI is a fixed prefix plus the track's resource path; a missing
                // resource or stream gives null.
                StreamResourceInfo resource = Application.GetResourceStream(new Uri(StringTable.CachedText1836() + suppliedTrack.ResourcePath, UriKind.Absolute));
                if (resource == null || resource.Stream == null)
                {
                    WriteLauncherLog(StringTable.CachedText1827());
                    return null;
                }

                using (resource.Stream)
                using (FileStream output = new FileStream(temporaryMusicPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resource.Stream.CopyTo(output);
                }

                if (!IsUsableMusicFile(temporaryMusicPath))
                {
                    WriteLauncherLog(StringTable.CachedText1837());
                    return null;
                }

                // The old copy is deleted first because File.Move on .NET Framework throws when
                // the destination already exists.
                DeleteFileQuietly(cachedMusicPath);
                File.Move(temporaryMusicPath, cachedMusicPath);
                // Cleared after the move so the finally block does not try to delete the file
                // under its old name.
                temporaryMusicPath = null;
                File.WriteAllText(cachedMusicVersionPath, suppliedTrack.AssetVersion);
                WriteLauncherLog(StringTable.CachedText1838() + suppliedTrack.Id);

                return cachedMusicPath;
            }
            catch (Exception ex)
            {
                WriteLauncherLog(StringTable.CachedText1839() + ex.Message);
                return null;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(temporaryMusicPath))
                {
                    DeleteFileQuietly(temporaryMusicPath);
                }
            }
        }

        /// <summary>
        /// Compares the trimmed sidecar text ordinally, so a trailing newline is tolerated but a
        /// difference in letter case counts as a mismatch. A missing or unreadable file gives
        /// false.
        /// </summary>
        private bool IsCachedVersionCurrent(string filePath, string expectedVersion)
        {
            try
            {
                return File.Exists(filePath)
                    && string.Equals(File.ReadAllText(filePath).Trim(), expectedVersion, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears attributes such as read-only before deleting so the delete is not refused.
        /// Success and failure are both logged, the failure only by its exception type name. Null,
        /// blank or missing paths are ignored.
        /// </summary>
        private void DeleteFileQuietly(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                    WriteLauncherLog(StringTable.CachedText1840());
                }
            }
            catch (Exception ex)
            {
                WriteLauncherLog(StringTable.CachedText1841() + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Rebuilds the launcher folder path and creates the folder on each call. It formats a
        /// timestamped entry from the sanitized line, rotates if that entry would push the file
        /// past the cap, then appends. Every error is swallowed, so logging cannot break its
        /// callers.
        /// </summary>
        private void WriteLauncherLog(string line)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.CachedText1678());

                Directory.CreateDirectory(folder);

                string logPath = Path.Combine(folder, StringTable.CachedText1842());
                string entry = string.Format(
                    StringTable.CachedText1843(),
                    DateTime.Now,
                    SanitizeLogLine(line),
                    Environment.NewLine);

                // The entry's character count serves as the estimate of the bytes about to be
                // written.
                RotateLauncherLog(logPath, entry.Length);
                File.AppendAllText(logPath, entry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rotates only when the current size plus the next entry exceeds 8,388,608 bytes. For
        /// example, 8,388,000 + 700 = 8,388,700 triggers it, while 8,387,000 + 700 does not. After
        /// rotation the live file no longer exists, and the append that follows creates it anew.
        /// </summary>
        private void RotateLauncherLog(string logPath, int nextEntryBytes)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
                {
                    return;
                }

                if (new FileInfo(logPath).Length + Math.Max(0, nextEntryBytes) <= MaxLauncherLogBytes)
                {
                    return;
                }

                // Runs from the highest suffix down: backup 1 moves to 2 first, then the live log
                // moves to 1, so no file is overwritten before it has moved.
                for (int backupIndex = MaxLauncherLogBackups; backupIndex >= 1; backupIndex--)
                {
                    string sourcePath = backupIndex == 1 ? logPath : logPath + StringTable.CachedText152() + (backupIndex - 1);
                    string destinationPath = logPath + StringTable.CachedText152() + backupIndex;

                    if (!File.Exists(sourcePath))
                    {
                        continue;
                    }

                    // The delete and the move each have their own try, so one failed step does not
                    // skip the rest of the loop.
                    try
                    {
                        if (File.Exists(destinationPath))
                        {
                            File.Delete(destinationPath);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        MoveLogTail(sourcePath, destinationPath);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A source of up to 8,388,608 bytes is simply renamed. A larger one has only its last
        /// 8,388,608 bytes copied to the destination, and is then deleted, so no backup exceeds the
        /// cap. That cut can start partway through a line.
        /// </summary>
        private void MoveLogTail(string sourcePath, string destinationPath)
        {
            FileInfo info = new FileInfo(sourcePath);
            if (info.Length <= MaxLauncherLogBytes)
            {
                File.Move(sourcePath, destinationPath);
                return;
            }

            byte[] tail = new byte[MaxLauncherLogBytes];
            // FileShare.ReadWrite lets the source open even while another handle is writing to it.
            using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                input.Seek(-MaxLauncherLogBytes, SeekOrigin.End);
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer is full or
                // the stream ends. Only the bytes actually read are written.
                while (read < tail.Length)
                {
                    int amount = input.Read(tail, read, tail.Length - read);
                    if (amount <= 0)
                    {
                        break;
                    }
                    read += amount;
                }

                using (FileStream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    output.Write(tail, 0, read);
                }
            }

            // The source is deleted only after the tail has been written and the output closed.
            File.Delete(sourcePath);
        }

        /// <summary>
        /// Applies five case-insensitive replacements in sequence. The first three patterns start
        /// with the escaped launcher folder path, so its backslashes match literally; the last two
        /// come straight from the table. Each step sees the result of the one before, so the order
        /// matters. Null or empty input and any regex error return the line unchanged.
        /// </summary>
        private string SanitizeLogLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return line;
            }
            try
            {
                string launcherFolder = Regex.Escape(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.CachedText1678()));

                return Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    line,
                                    launcherFolder + StringTable.CachedText1844(),
                                    StringTable.CachedText1845(),
                                    RegexOptions.IgnoreCase),
                                launcherFolder + StringTable.CachedText1846(),
                                StringTable.CachedText1847(),
                                RegexOptions.IgnoreCase),
                            launcherFolder + StringTable.CachedText1848(),
                            StringTable.CachedText1849(),
                            RegexOptions.IgnoreCase),
                        StringTable.CachedText1850(),
                        StringTable.CachedText1851(),
                        RegexOptions.IgnoreCase),
                    StringTable.CachedText1852(),
                    StringTable.CachedText1853(),
                    RegexOptions.IgnoreCase);
            }
            catch
            {
                return line;
            }
        }

        public double LauncherBackgroundMusicVolume
        {
            get { return launcherBackgroundMusicVolume; }
        }

        public bool IsLauncherBackgroundMusicMuted
        {
            get { return launcherBackgroundMusicMuted; }
        }

        public int LauncherBackgroundMusicTrackIndex
        {
            get { return launcherBackgroundMusicTrackIndex; }
        }

        /// <summary>
        /// Reading the name goes through GetSelectedTrack, so it can also reset an out-of-range
        /// index.
        /// </summary>
        public string LauncherBackgroundMusicTrackName
        {
            get { return GetSelectedTrack().DisplayName; }
        }

        /// <summary>
        /// Clamps, applies and saves. A volume above zero also clears mute: 1.7 becomes 1 and
        /// unmutes, while 0 leaves the mute flag as it was.
        /// </summary>
        public void SetLauncherBackgroundMusicVolume(double volume)
        {
            launcherBackgroundMusicVolume = ClampVolume(volume);

            if (launcherBackgroundMusicVolume > 0)
            {
                launcherBackgroundMusicMuted = false;
            }

            ApplyMusicVolume();
            SaveMusicSettings();
        }

        /// <summary>
        /// Changes only the flag. The stored volume stays, so unmuting restores the previous level.
        /// </summary>
        public void SetLauncherBackgroundMusicMuted(bool muted)
        {
            launcherBackgroundMusicMuted = muted;
            ApplyMusicVolume();
            SaveMusicSettings();
        }

        public void ToggleLauncherBackgroundMusicMuted()
        {
            SetLauncherBackgroundMusicMuted(!launcherBackgroundMusicMuted);
        }

        /// <summary>
        /// Steps to the next track with wraparound, so with 3 tracks index 2 goes to 0. The choice
        /// is saved before playback restarts, so it persists even if playback fails.
        /// </summary>
        public void ToggleLauncherBackgroundMusicTrack()
        {
            if (LauncherBackgroundMusicTracks.Length == 0)
            {
                return;
            }

            launcherBackgroundMusicTrackIndex = (launcherBackgroundMusicTrackIndex + 1) % LauncherBackgroundMusicTracks.Length;
            SaveMusicSettings();
            StartLauncherBackgroundMusic();
        }

        /// <summary>
        /// Mute is applied as volume 0 on the player without touching the stored volume. Nothing
        /// happens when no player exists yet.
        /// </summary>
        private void ApplyMusicVolume()
        {
            try
            {
                if (launcherBackgroundMusicPlayer != null)
                {
                    launcherBackgroundMusicPlayer.Volume = launcherBackgroundMusicMuted ? 0 : launcherBackgroundMusicVolume;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The file has three lines: volume in invariant format, a mute flag and a prefixed track
        /// id. A one-line file is read as a volume if it parses, otherwise as the mute flag. A
        /// track id that matches no track leaves the index unchanged, and a third line without the
        /// prefix resets it to the default. A missing file keeps the defaults.
        /// </summary>
        private void LoadMusicSettings()
        {
            try
            {
                Directory.CreateDirectory(launcherSettingsFolder);
                launcherBackgroundMusicVolume = DefaultLauncherBackgroundMusicVolume;

                if (!File.Exists(launcherMusicSettingsFile))
                {
                    launcherBackgroundMusicMuted = false;
                    return;
                }

                string[] lines = File.ReadAllLines(launcherMusicSettingsFile);
                if (lines.Length >= 2)
                {
                    if (double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double loadedVolume))
                    {
                        launcherBackgroundMusicVolume = ClampVolume(loadedVolume);
                    }

                    // bool.TryParse sets the flag to false when the text does not parse.
                    bool.TryParse(lines[1], out launcherBackgroundMusicMuted);

                    if (lines.Length >= 3)
                    {
                        string savedTrackId = (lines[2] ?? string.Empty).Trim();
                        if (savedTrackId.StartsWith(StringTable.CachedText1854(), StringComparison.OrdinalIgnoreCase))
                        {
                            string savedTrackName = savedTrackId.Substring(StringTable.CachedText1854().Length).Trim();
                            for (int i = 0; i < LauncherBackgroundMusicTracks.Length; i++)
                            {
                                if (string.Equals(LauncherBackgroundMusicTracks[i].Id, savedTrackName, StringComparison.OrdinalIgnoreCase))
                                {
                                    launcherBackgroundMusicTrackIndex = i;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            launcherBackgroundMusicTrackIndex = DefaultLauncherBackgroundMusicTrackIndex;
                        }
                    }
                }
                else if (lines.Length == 1)
                {
                    if (double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double loadedVolume))
                    {
                        launcherBackgroundMusicVolume = ClampVolume(loadedVolume);
                    }
                    else
                    {
                        bool.TryParse(lines[0], out launcherBackgroundMusicMuted);
                    }
                }
            }
            catch
            {
                // Any I/O or parse error resets volume, track and mute together to their defaults.
                launcherBackgroundMusicVolume = DefaultLauncherBackgroundMusicVolume;
                launcherBackgroundMusicTrackIndex = DefaultLauncherBackgroundMusicTrackIndex;
                launcherBackgroundMusicMuted = false;
            }
        }

        /// <summary>
        /// Writes the same three-line layout that LoadMusicSettings reads. bool.ToString gives
        /// "True" or "False", which bool.TryParse reads back, and the track line gets the same
        /// prefix the loader looks for. Errors are swallowed.
        /// </summary>
        private void SaveMusicSettings()
        {
            try
            {
                Directory.CreateDirectory(launcherSettingsFolder);
                File.WriteAllText(
                    launcherMusicSettingsFile,
                    launcherBackgroundMusicVolume.ToString(CultureInfo.InvariantCulture) + Environment.NewLine
                    + launcherBackgroundMusicMuted.ToString() + Environment.NewLine
                    + StringTable.CachedText1854() + GetSelectedTrack().Id);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps volume in 0 to 1: -0.2 gives 0, 1.5 gives 1, and NaN or infinity gives the 0.35
        /// default.
        /// </summary>
        private static double ClampVolume(double volume)
        {
            if (double.IsNaN(volume) || double.IsInfinity(volume))
            {
                return DefaultLauncherBackgroundMusicVolume;
            }
            if (volume < 0)
            {
                return 0;
            }
            if (volume > 1)
            {
                return 1;
            }
            return volume;
        }

        /// <summary>
        /// Stops and closes the player, then drops it, so the next start makes a fresh one. With no
        /// player it only clears the temporary path.
        /// </summary>
        public void StopLauncherBackgroundMusic()
        {
            try
            {
                if (launcherBackgroundMusicPlayer != null)
                {
                    launcherBackgroundMusicPlayer.Stop();
                    launcherBackgroundMusicPlayer.Close();
                    launcherBackgroundMusicPlayer = null;
                }

                DeleteFileQuietly(launcherBackgroundMusicTempPath);
                launcherBackgroundMusicTempPath = null;
            }
            catch
            {
            }
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            StopLauncherBackgroundMusic();
        }

        /// <summary>
        /// Creates and starts a 5-second timer whose tick runs the blocked-path scan off the UI
        /// thread and calls ShowSecurityShutdown when the scan finds something. Scan errors are
        /// swallowed and the flag is always reset, so the next tick can run.
        /// </summary>
        private void StartCheatCheckTimer()
        {
            cheatCheckTimer = new DispatcherTimer();
            cheatCheckTimer.Interval = TimeSpan.FromSeconds(5);
            cheatCheckTimerStarted = true;
            cheatCheckTimer.Tick += async delegate
            {
                if (cheatCheckRunning)
                {
                    return;
                }
                cheatCheckRunning = true;
                try
                {
                    // The scan's out value cannot leave the lambda on its own, so it travels back
                    // in a tuple with the result.
                    Tuple<bool, string> result = await Task.Run(() => Tuple.Create(Integrity.PathSafety.TryFindBlockedPath(false, out string resultText), resultText));
                    if (result.Item1)
                    {
                        ShowSecurityShutdown(result.Item2);
                    }
                }
                catch
                {
                }
                finally
                {
                    cheatCheckRunning = false;
                }
            };
            cheatCheckTimer.Start();
        }

        /// <summary>
        /// Protected sessions scan every 15 seconds, others every 5, and the module scanner is told
        /// the same mode. The log line records both the interval and an 8 or 3 value chosen the
        /// same way.
        /// </summary>
        internal void UpdateCheatCheckInterval(bool protectedSession)
        {
            try
            {
                if (cheatCheckTimer == null || !cheatCheckTimerStarted)
                {
                    return;
                }
                cheatCheckTimer.Interval = TimeSpan.FromSeconds(protectedSession ? 15 : 5);
                Integrity.ModuleScanner.SetProtectedSession(protectedSession);
                WriteLauncherLog(StringTable.CachedText1855()
                    + (protectedSession ? StringTable.CachedText1856() : StringTable.CachedText69())
                    + StringTable.CachedText1857()
                    + (protectedSession ? 15 : 5).ToString()
                    + StringTable.CachedText1858()
                    + (protectedSession ? 8 : 3).ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs only once. It stops the scan timer, logs and reports the reason with the last
        /// blocked rule, and kills the game process of every open MainWindow. It then shows a
        /// warning whose text depends on the rule's prefix and shuts down with the default exit
        /// code. The window list is copied to an array first, so the loop does not walk the live
        /// collection.
        /// </summary>
        internal void ShowSecurityShutdown(string detail)
        {
            if (securityShutdownShown)
            {
                return;
            }
            securityShutdownShown = true;
            try
            {
                cheatCheckTimer?.Stop();
            }
            catch { }

            // Blank detail gets a fallback reason; other detail is trimmed.
            string reason = string.IsNullOrWhiteSpace(detail) ? StringTable.CachedText1859() : detail.Trim();
            WriteLauncherLog(StringTable.CachedText1860() + reason);
            Integrity.ReportClient.SendReport(
                StringTable.CachedText1861(),
                StringTable.CachedText1862() + reason + StringTable.CachedText1863() + Integrity.PathSafety.LastBlockedRule,
                WriteLauncherLog,
                0);

            foreach (MainWindow window in Windows.OfType<MainWindow>().ToArray())
            {
                window.KillGameProcess();
            }

            try
            {
                MessageBox.Show(
                    (Integrity.PathSafety.LastBlockedRule ?? string.Empty).StartsWith(StringTable.CachedText1864(), StringComparison.Ordinal)
                        ? StringTable.CachedText1867() + reason + StringTable.CachedText1868()
                        : StringTable.CachedText1865() + reason + StringTable.CachedText1866(),
                    StringTable.CachedText1759(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch { }

            Shutdown();
        }

        /// <summary>
        /// The user agent is added only when none is set, so repeat calls do not stack headers. The
        /// first refresh runs at once, so the count appears without waiting 10 seconds for the
        /// first tick.
        /// </summary>
        private void StartPlayerCountTimer()
        {
            if (!httpClient.DefaultRequestHeaders.UserAgent.Any())
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.CachedText1869());
            }

            playerCountTimer = new DispatcherTimer();
            playerCountTimer.Interval = TimeSpan.FromSeconds(10);
            playerCountTimer.Tick += new EventHandler(OnPlayerCountTick);
            playerCountTimer.Start();

            _ = RefreshOnlinePlayerCountAsync();
        }

        /// <summary>
        /// Must be async void to fit EventHandler; RefreshOnlinePlayerCountAsync catches its own
        /// errors, so none escape here.
        /// </summary>
        private async void OnPlayerCountTick(object sender, EventArgs e)
        {
            await RefreshOnlinePlayerCountAsync();
        }

        /// <summary>
        /// Probes the server on port 25565 first. If that gives no count, it fetches a status page
        /// and takes the first capture group of a pattern, using a fallback text when nothing
        /// matches. Any exception also sets the fallback text, and subscribers are notified in
        /// every case.
        /// </summary>
        private async Task RefreshOnlinePlayerCountAsync()
        {
            try
            {
                int? onlineCount = await Integrity.ServerProbe.ProbeAsync(StringTable.CachedText3657(), 25565);
                string countString;

                if (onlineCount.HasValue)
                {
                    countString = onlineCount.Value.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    string statusUrl = StringTable.CachedText3658();
                    string result = await httpClient.GetStringAsync(statusUrl);
                    Match match = Regex.Match(result, StringTable.CachedText3659());
                    countString = match.Success ? match.Groups[1].Value : StringTable.CachedText97();
                }

                OnlinePlayerCount = countString;
                OnlinePlayerCountUpdated?.Invoke(countString);
            }
            catch
            {
                OnlinePlayerCount = StringTable.CachedText97();
                OnlinePlayerCountUpdated?.Invoke(StringTable.CachedText97());
            }
        }
    }
}
