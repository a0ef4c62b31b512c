/*
 * Runs the environment checks made before a game launch and holds helpers used around it.
 * RunLaunchChecks measures the clock offset with a 9-second cap, then inspects the graphics
 * driver, then looks for missing runtime files. It returns false only when a driver update URL is
 * produced or runtime files are missing. RunIntegrityCheck cleans stale store files, then audits
 * and repairs profile permissions. ReadCachedLogSummary reads a size- and time-bounded log file,
 * hashes it, and picks up to 18 lines through AddUniqueLine, which sanitizes each line.
 * HandleProcessOutput filters each output line of a launched process, records flags in a
 * LaunchDiagnostics shared by both of that process's streams, and logs a truncated copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Integrity;
using Launcher;
using StringTable = App.Strings.StringTable;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Three stages run in order: clock, driver, runtime files. Problems in the clock stage
        /// only log, report and prompt. A blocking driver result stops the checks with false. An
        /// exception in the clock or driver stage is logged, and the next stage still runs.
        /// </summary>
        private bool RunLaunchChecks()
        {
            ClockSync.ClockSyncResult report = null;
            try
            {
                // The measurement runs on a pool thread so that it can be raced against a delay.
                // The calling thread still blocks on GetResult for up to 9 seconds.
                Task<ClockSync.ClockSyncResult> clockTask = Task.Run(() => MeasureClockOffset());
                // If the 9000 ms delay finishes first, the result is null and the measurement task
                // is left running with its result discarded. Otherwise the completed task's Result
                // is read without further waiting.
                ClockSync.ClockSyncResult measuredOffset = Task.WhenAny(clockTask, Task.Delay(9000)).GetAwaiter().GetResult() == clockTask
                    ? clockTask.Result
                    : null;
                if (measuredOffset == null)
                {
                    AppendLauncherLog(StringTable.CachedText3350());
                }
                else
                {
                    report = measuredOffset;
                    AppendLauncherLog(StringTable.CachedText3351() + report.Words);
                    // The two thresholds are tested independently. Passing the first only sends a
                    // report. Passing the second also updates progress, shows the window and
                    // prompts the user.
                    if (report.IsOffsetBeyond(10d))
                    {
                        ReportClient.SendReport(StringTable.CachedText3352(), report.Words, new Action<string>(AppendLauncherLog), 0);
                    }
                    if (report.IsOffsetBeyond(20d))
                    {
                        // Progress and Show failures are swallowed so that a UI problem cannot
                        // abort the clock prompt that follows.
                        try { SetProgress(0, StringTable.CachedText3353()); } catch { }
                        // The window may still be hidden at this point. It is shown so that the
                        // message box has a visible owner.
                        if (IsVisible == false)
                        {
                            try { Show(); } catch { }
                        }
                        // This stays false unless the user accepts the change and the
                        // re-measurement confirms it. While false, the settings prompt below is
                        // offered as a fallback.
                        bool clockFixConfirmed = false;
                        if (MessageBox.Show(this, ClockSync.DescribeOffset(report), StringTable.CachedText1759(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            string timeSetScope;
                            bool timeSet = ClockSync.TrySetSystemTime(report, new Action<string>(AppendLauncherLog), out timeSetScope);
                            // Re-measures synchronously, with no timeout here, to check whether
                            // setting the time actually took effect.
                            ClockSync.ClockSyncResult confirmation = ClockSync.MeasureClockOffset(new Action<string>(AppendLauncherLog));
                            // A fix counts as confirmed only when the set call succeeded, the new
                            // measurement succeeded, and the offset is no longer beyond 5. That
                            // limit is tighter than the 20 that triggered the prompt.
                            clockFixConfirmed = timeSet && confirmation.Measured && !confirmation.IsOffsetBeyond(5d);
                            // The out value timeSetScope is logged and reported as returned by
                            // TrySetSystemTime.
                            AppendLauncherLog(StringTable.CachedText3354() + timeSet + StringTable.CachedText3355() + timeSetScope + StringTable.CachedText3356() + clockFixConfirmed + StringTable.CachedText3357() + confirmation.Words);
                            ReportClient.SendReport(clockFixConfirmed ? StringTable.CachedText3359() : StringTable.CachedText3358(), StringTable.CachedText3360() + timeSetScope + StringTable.CachedText3361() + report.Words + StringTable.CachedText3357() + confirmation.Words, new Action<string>(AppendLauncherLog), 0);
                            if (clockFixConfirmed)
                            {
                                MessageBox.Show(this, ClockSync.DescribeOffsetShort(confirmation), StringTable.CachedText1759(), MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        // Short-circuit evaluation means the settings prompt appears only when the
                        // user declined the change or the change could not be confirmed.
                        if (!clockFixConfirmed && MessageBox.Show(this, ClockSync.DescribeSettingsPrompt(report), StringTable.CachedText1759(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            ClockSync.OpenDateTimeSettings(new Action<string>(AppendLauncherLog));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. Execution then continues with the driver
                // check.
                AppendLauncherLog(StringTable.CachedText3362() + ex.GetType().Name);
            }

            try
            {
                GpuDriverCheck.GpuReport driverReport = GpuDriverCheck.Inspect();
                string driverUpdateUrl = GpuDriverCheck.GetDriverUpdateUrl(driverReport);
                // A non-null URL marks a driver problem that blocks the launch. The user sees a
                // notice built from that URL, and the method returns false.
                if (driverUpdateUrl != null)
                {
                    AppendLauncherLog(StringTable.CachedText3363() + driverReport.AdapterWords + StringTable.CachedText3364() + string.Join(StringTable.CachedText2579(), driverReport.DriverVersions));
                    ReportClient.SendReport(StringTable.CachedText3365(), StringTable.CachedText3366() + driverReport.AdapterWords + StringTable.CachedText3364() + string.Join(StringTable.CachedText2579(), driverReport.DriverVersions), new Action<string>(AppendLauncherLog), 0);
                    try { SetProgress(0, StringTable.CachedText3367()); } catch { }
                    // The progress panel is hidden so that the error notice stands alone. Failures
                    // doing this are ignored.
                    try { LaunchProgressPanel.Visibility = Visibility.Collapsed; } catch { }
                    if (IsVisible == false)
                    {
                        try { Show(); } catch { }
                    }
                    MessageBox.Show(this, GpuDriverCheck.FormatNotice(driverUpdateUrl), StringTable.CachedText1759(), MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // A missing registration only warns and reports. Unlike the URL case above, it
                // does not stop the launch.
                if (driverReport.IcdRegistered)
                {
                    AppendLauncherLog(StringTable.CachedText3368() + driverReport.AdapterWords);
                }
                else
                {
                    AppendLauncherLog(StringTable.CachedText3369() + driverReport.AdapterWords);
                    ReportClient.SendReport(StringTable.CachedText3370(), StringTable.CachedText3366() + driverReport.AdapterWords, new Action<string>(AppendLauncherLog), 0);
                    if (IsVisible == false)
                    {
                        try { Show(); } catch { }
                    }
                    MessageBox.Show(this, GpuDriverCheck.FormatIcdMissingNotice(driverReport), StringTable.CachedText1759(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Because the exception is caught here, a driver inspection that throws never
                // reaches the blocking return false above.
                AppendLauncherLog(StringTable.CachedText3371() + ex.GetType().Name);
            }

            List<string> missingRuntimeFiles;
            try
            {
                // If the runtime lookup itself fails, the method returns true, so the launch
                // proceeds without this check.
                missingRuntimeFiles = GpuDriverCheck.GetMissingVcRuntimeFiles();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.CachedText3372() + ex.GetType().Name);
                return true;
            }

            // An empty list is the only path past this stage that returns true without a prompt.
            if (missingRuntimeFiles.Count == 0)
            {
                AppendLauncherLog(StringTable.CachedText3373());
                return true;
            }

            // The same table separator is used for driver versions above, so logs and reports
            // share one list format.
            string missingFileList = string.Join(StringTable.CachedText2579(), missingRuntimeFiles);
            AppendLauncherLog(StringTable.CachedText3374() + missingFileList);
            ReportClient.SendReport(StringTable.CachedText3375(), StringTable.CachedText3376() + missingFileList, new Action<string>(AppendLauncherLog), 0);

            try { SetProgress(0, StringTable.CachedText3377()); } catch { }
            try { LaunchProgressPanel.Visibility = Visibility.Collapsed; } catch { }
            if (IsVisible == false)
            {
                try { Show(); } catch { }
            }

            // The prompt shows the missing file names. Only a Yes answer opens the target below.
            if (MessageBox.Show(this, GpuDriverCheck.FormatVcRuntimePrompt(missingRuntimeFiles), StringTable.CachedText1759(), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // UseShellExecute lets the shell resolve the target string rather than
                    // requiring an executable path. The using block disposes the process handle at
                    // once, without waiting for the process.
                    ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.CachedText3378());
                    startInfo.UseShellExecute = true;
                    using (Process.Start(startInfo)) { }
                }
                catch (Exception ex)
                {
                    AppendLauncherLog(StringTable.CachedText3379() + ex.GetType().Name);
                }
            }

            // The launch is stopped whether or not the user opened the target, so a later launch
            // attempt runs these checks again.
            return false;
        }

        /// <summary>
        /// Returns false only when permission repair leaves findings behind. A clean audit, a
        /// successful repair, or any unexpected exception returns true. A failed stale-file cleanup
        /// is logged and does not stop the permission audit.
        /// </summary>
        private bool RunIntegrityCheck()
        {
            try
            {
                SecureStore.CleanupReport cleanupReport;
                try
                {
                    cleanupReport = SecureStore.CleanupStaleFiles(new Action<string>(AppendLauncherLog));
                    // Logging and reporting happen only when something was set aside or failed. A
                    // cleanup with both counts at zero stays silent.
                    if (cleanupReport.SetAside != 0 || cleanupReport.Failed != 0) AppendLauncherLog(StringTable.CachedText3380() + cleanupReport.Summary);
                    if (cleanupReport.SetAside != 0 || cleanupReport.Failed != 0) ReportClient.SendReport(StringTable.CachedText3381(), cleanupReport.Summary, new Action<string>(AppendLauncherLog), 0);
                }
                catch (Exception ex)
                {
                    AppendLauncherLog(StringTable.CachedText3382() + ex.GetType().Name);
                }

                ProfilePermissions.RepairReport permissionAudit = ProfilePermissions.AuditProfilePermissions();
                if (permissionAudit.Clean)
                {
                    AppendLauncherLog(StringTable.CachedText3383());
                    return true;
                }

                AppendLauncherLog(StringTable.CachedText3384() + permissionAudit.Summary);
                // Repair works from the audit report. The returned report carries its own
                // Repaired, Failed and Unrepairable counts and its own Clean flag.
                ProfilePermissions.RepairReport permissionRepair = ProfilePermissions.RepairFindings(permissionAudit, new Action<string>(AppendLauncherLog));
                AppendLauncherLog(StringTable.CachedText3385() + permissionRepair.Repaired.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3386() + permissionRepair.Failed.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3387() + permissionRepair.Unrepairable.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3388() + permissionRepair.Summary);
                // The report title is chosen by whether the repair left the profile clean. The
                // body combines the audit summary, the three counts and the repair summary.
                ReportClient.SendReport(permissionRepair.Clean ? StringTable.CachedText3390() : StringTable.CachedText3389(), StringTable.CachedText3391() + permissionAudit.Summary + StringTable.CachedText3356() + permissionRepair.Repaired.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3386() + permissionRepair.Failed.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3387() + permissionRepair.Unrepairable.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3357() + permissionRepair.Summary, new Action<string>(AppendLauncherLog), 0);
                if (permissionRepair.Clean) return true;

                // Only the first remaining finding is shown to the user. This relies on a report
                // that is not Clean holding at least one finding.
                ProfilePermissions.PermissionFinding blockingFinding = permissionRepair.Findings[0];
                // The table format string receives the finding's path and its description as
                // arguments 0 and 1, formatted with the invariant culture.
                string localizedBlockerText = string.Format(CultureInfo.InvariantCulture, StringTable.CachedText3392(), blockingFinding.Path, ProfilePermissions.DescribeFinding(blockingFinding));
                // The note set here is picked up by later ReportClient.TakeNote calls, such as the
                // one in ShowErrorMessage.
                ReportClient.SetNote(StringTable.CachedText3393() + permissionRepair.Summary);
                // The status update goes through RunOnUiThread rather than touching the control
                // from the current thread.
                RunOnUiThread(() => ShowStatusText(localizedBlockerText));
                return false;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.CachedText3394() + ex.GetType().Name);
                // An unexpected failure anywhere in the check lets the launch continue.
                return true;
            }
        }

        /// <summary>
        /// A blank message is replaced with the generic internal-failure text, after the caller's
        /// name is logged and appended to the report note. Pending antivirus text, when present,
        /// overrides whatever message results. The report and the on-screen error use the final
        /// message.
        /// </summary>
        private void ShowErrorMessage(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                string methodName = StringTable.CachedText49();
                try
                {
                    // StackTrace(1) skips this method's frame, so frame 0 is the direct caller. If
                    // the frame or its method is missing, or the lookup throws, the table fallback
                    // name is kept.
                    StackFrame frame = new StackTrace(1, false).GetFrame(0);
                    if (frame != null && frame.GetMethod() != null)
                        methodName = frame.GetMethod().Name;
                }
                catch
                {
                }

                AppendLauncherLog(StringTable.CachedText3395() + methodName);
                try
                {
                    // The current note is taken and written back with the method name appended.
                    // This keeps earlier note text for the report sent below.
                    ReportClient.SetNote(ReportClient.TakeNote() + StringTable.CachedText3396() + methodName);
                }
                catch
                {
                }
                msg = OperationStatus.GetErrorText(GarleRen.Coordinator.Protocol.UiErrorCode.InternalFailure);
            }

            // The pending text replaces even a caller-supplied message. It is also passed on to
            // ShowErrorAndReset, which can tell the two cases apart by whether it is null.
            string refusedStartupGate = AntivirusGuard.TakePendingText();
            if (refusedStartupGate != null)
                msg = refusedStartupGate;

            // TakeNote here collects any note set earlier, including the name appended above, and
            // prefixes it to the message in the report.
            ReportClient.SendReport(StringTable.CachedText3397(), ReportClient.TakeNote() + StringTable.CachedText2856() + msg, new Action<string>(AppendLauncherLog), 0);
            RunOnUiThread(() => ShowErrorAndReset(msg, refusedStartupGate));
        }

        /// <summary>
        /// Only the boolean result is used. The status text from the scanner is discarded.
        /// </summary>
        private static bool HasLauncherFlag()
        {
            string status;
            return ModuleScanner.TryGetCompleteInspectionStatus(out status);
        }

        /// <summary>
        /// Same as HasLauncherFlag but asks the scanner for a successful, rather than complete,
        /// inspection.
        /// </summary>
        private static bool HasAlternateLauncherFlag()
        {
            string status;
            return ModuleScanner.TryGetSuccessfulInspectionStatus(out status);
        }

        private void RefreshMusicControls()
        {
            try
            {
                // When the current application is not an App, both buttons are refreshed as if
                // music were unmuted. Any error is logged by its message.
                App app = Application.Current as App;
                bool muted = app != null && app.IsLauncherBackgroundMusicMuted;
                UpdateMuteButton(muted);
                UpdateTrackButton();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.CachedText3398() + ex.Message);
            }
        }

        private void OnMusicMuteClick(object sender, RoutedEventArgs e)
        {
            App app = Application.Current as App;
            if (app == null) return;

            // The button is updated from the App's state after the toggle, rather than by
            // inverting a local value, so it always matches what the App holds.
            app.ToggleLauncherBackgroundMusicMuted();
            UpdateMuteButton(app.IsLauncherBackgroundMusicMuted);
        }

        private void OnMusicTrackClick(object sender, RoutedEventArgs e)
        {
            App app = Application.Current as App;
            if (app == null) return;

            // The track button is refreshed from the App after the toggle so that its tooltip
            // names the newly selected track.
            app.ToggleLauncherBackgroundMusicTrack();
            UpdateTrackButton();
        }

        private void UpdateMuteButton(bool muted)
        {
            // The button can be null before the window's content exists, so the update is skipped
            // then.
            if (MusicMuteButton == null) return;

            // A muted state uses a grey brush at 0.72 opacity. An unmuted state uses a yellow
            // brush at full opacity. Each call creates new brushes.
            MusicMuteButton.Foreground = muted
                ? new SolidColorBrush(Color.FromRgb(0xA5, 0xAA, 0xB8))
                : new SolidColorBrush(Color.FromRgb(0xFF, 0xD2, 0x4A));
            MusicMuteButton.ToolTip = muted
                ? StringTable.CachedText3400()
                : StringTable.CachedText3399();
            MusicMuteButton.Opacity = muted ? 0.72 : 1.0;
        }

        private void UpdateTrackButton()
        {
            if (MusicTrackButton == null) return;

            App app = Application.Current as App;
            // Without an App, the tooltip falls back to a table text instead of a track name.
            string trackName = app != null
                ? app.LauncherBackgroundMusicTrackName
                : StringTable.CachedText1878();

            // Unlike the mute button, the track button always uses the yellow brush at full
            // opacity. Only the tooltip changes.
            MusicTrackButton.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD2, 0x4A));
            MusicTrackButton.ToolTip = StringTable.CachedText3401() + trackName;
            MusicTrackButton.Opacity = 1.0;
        }

        private void StartDiscordPresence()
        {
            try
            {
                // The ID may be an empty string when no candidate passes IsNumericCode. The client
                // is still constructed with it. Any failure is logged by message and leaves the
                // field unchanged.
                string applicationId = FindDiscordApplicationId();
                discordPresence = new PresenceClient(applicationId, new Action<string>(AppendLauncherLog));
                discordPresence.StartActivity(StringTable.CachedText3402(), GetPresenceVersionText(VersionComboBox.SelectedItem as LauncherVersionItem));
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.CachedText3403() + ex.Message);
            }
        }

        private void UpdateDiscordPresence(LauncherVersionItem selectedVersion)
        {
            // This does nothing until StartDiscordPresence has assigned the client.
            if (discordPresence == null) return;
            discordPresence.UpdateActivity(StringTable.CachedText3402(), GetPresenceVersionText(selectedVersion));
        }

        private string GetPresenceVersionText(LauncherVersionItem selectedVersion)
        {
            // Checks run in priority order: null or IsGarleRenClient, then IsOptiFine with a base
            // version, then display name, then Id. Each text is trimmed. For example, an ordinary
            // item with DisplayName " 1.20 " yields "1.20", and one with a blank DisplayName and
            // Id "abc" yields "abc".
            if (selectedVersion == null || selectedVersion.IsGarleRenClient)
                return StringTable.CachedText2591();

            if (selectedVersion.IsOptiFine && !string.IsNullOrWhiteSpace(selectedVersion.BaseVersionId))
                return selectedVersion.BaseVersionId.Trim() + StringTable.CachedText3404();

            if (!string.IsNullOrWhiteSpace(selectedVersion.DisplayName))
                return selectedVersion.DisplayName.Trim();

            if (string.IsNullOrWhiteSpace(selectedVersion.Id))
                return StringTable.CachedText3405();

            return selectedVersion.Id.Trim();
        }

        private string FindDiscordApplicationId()
        {
            // Returns the first candidate that passes IsNumericCode, trimmed. The order of
            // candidates therefore decides which ID wins.
            foreach (string candidate in ReadDiscordApplicationIdCandidates())
            {
                if (IsNumericCode(candidate))
                    return candidate.Trim();
            }

            return string.Empty;
        }

        private string ReadFirstLine(string path)
        {
            try
            {
                // The first line is returned untrimmed. An existing but empty file makes
                // FirstOrDefault return null rather than string.Empty.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return File.ReadLines(path).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // A read failure is logged by message and falls through to string.Empty.
                AppendLauncherLog(StringTable.CachedText3406() + ex.Message);
            }

            return string.Empty;
        }

        private bool IsNumericCode(string value)
        {
            // Accepts 16 to 24 characters after trimming, all digits. For example, a 16-digit
            // value passes and a 15-digit one fails. char.IsDigit also accepts non-ASCII Unicode
            // decimal digits.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 16 || value.Trim().Length > 24)
                return false;

            return value.Trim().All(char.IsDigit);
        }

        private bool TryValidateInstallPath(string clientInstallFolder)
        {
            try
            {
                // An empty or blank folder is accepted without calling CheckPath.
                if (string.IsNullOrWhiteSpace(clientInstallFolder))
                    return true;

                // CheckPath signals rejection by throwing. Any exception, of any type, turns into
                // a logged false.
                ArchiveExtractor.CheckPath(clientInstallFolder);
                return true;
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.CachedText3407() + ex.GetType().Name);
                return false;
            }
        }

        private void EnsureLauncherFolder()
        {
            CreateDefaultConfig(launcherFolder);
        }

        /// <summary>
        /// A blank directory falls back to launcherFolder. The config file is written only when it
        /// is missing, so an existing one is never overwritten. All errors are swallowed.
        /// </summary>
        private void CreateDefaultConfig(string directory)
        {
            try
            {
                string folder = string.IsNullOrWhiteSpace(directory) ? launcherFolder : directory;
                Directory.CreateDirectory(folder);

                string configPath = Path.Combine(folder, StringTable.CachedText8());
                if (!File.Exists(configPath))
                    File.WriteAllText(configPath, StringTable.CachedText3408());
            }
            catch { }
        }

        private string ResolveLauncherPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return path;

                // Only a path whose file name matches one table name, ignoring case, is considered
                // for redirection. Any other path is returned unchanged.
                if (!Path.GetFileName(path).Equals(StringTable.CachedText1567(), StringComparison.OrdinalIgnoreCase))
                    return path;

                // A sibling file with the alternate name is used only if it exists. Otherwise, and
                // on any error, the original path is returned.
                string alternatePath = Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, StringTable.CachedText1566());
                if (File.Exists(alternatePath))
                {
                    AppendLauncherLog(StringTable.CachedText3409() + alternatePath);
                    return alternatePath;
                }
            }
            catch
            {
            }

            return path;
        }

        /// <summary>
        /// Every outcome, including failure, is returned as a string: a short status for a rejected
        /// file, or a header plus picked lines. The log is read only if it passes the file checks,
        /// its size is 1 byte to 2 MiB, and its write time falls inside the launch window.
        /// </summary>
        private static string ReadCachedLogSummary(int launchId, DateTime notBefore, DateTime notAfter)
        {
            // A launch ID of zero or below cannot name a log file.
            if (launchId <= 0)
                return StringTable.CachedText3410();

            try
            {
                // Both bounds are converted to UTC to compare with LastWriteTimeUtc.
                // ToUniversalTime treats Unspecified values as local time.
                if (notBefore.Kind != DateTimeKind.Utc)
                    notBefore = notBefore.ToUniversalTime();
                if (notAfter.Kind != DateTimeKind.Utc)
                    notAfter = notAfter.ToUniversalTime();

                string fileName = StringTable.CachedText3411() + launchId.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3412();
                string logFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.CachedText1678()), StringTable.CachedText102());
                string logPath = Path.Combine(logFolder, fileName);
                if (!File.Exists(logPath))
                    return StringTable.CachedText3413() + fileName;

                byte[] content;
                long length;
                try
                {
                    // An InvalidDataException from verifying, pinning or opening the file gets its
                    // own status line. Other exceptions reach the outer catch.
                    ArchiveExtractor.VerifyFile(logPath);
                    using (ArchiveExtractor.DirectoryPins folderGuard = new ArchiveExtractor.DirectoryPins())
                    {
                        folderGuard.Attach(logFolder);
                        using (FileStream stream = ArchiveExtractor.OpenRead(logPath))
                        {
                            length = stream.Length;
                            // 2097152 bytes is 2 MiB. This also keeps the cast to int below in
                            // range.
                            if (length <= 0L || length > 2097152L)
                                return StringTable.CachedText3414() + fileName;

                            FileInfo info = new FileInfo(logPath);
                            info.Refresh();
                            // The write time may be up to 2 seconds before notBefore and up to 30
                            // seconds after notAfter. For example, with bounds 12:00:00 and
                            // 12:05:00, write times from 11:59:58 to 12:05:30 are accepted.
                            if (info.LastWriteTimeUtc < notBefore.AddSeconds(-2d) || info.LastWriteTimeUtc > notAfter.AddSeconds(30d))
                                return StringTable.CachedText3415() + fileName;

                            content = new byte[(int)length];
                            int offset = 0;
                            // Read may return fewer bytes than asked, so the loop continues until
                            // the buffer is full. A zero or negative return means the file shrank,
                            // and a status is returned.
                            while (offset < content.Length)
                            {
                                int read = stream.Read(content, offset, content.Length - offset);
                                if (read <= 0)
                                    return StringTable.CachedText3416() + fileName;
                                offset += read;
                            }
                        }
                    }
                }
                catch (InvalidDataException)
                {
                    return StringTable.CachedText3417() + fileName;
                }

                string hash;
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter.ToString gives uppercase hex pairs with separators. A table
                    // string is removed from that result.
                    hash = BitConverter.ToString(sha.ComputeHash(content)).Replace(StringTable.CachedText179(), string.Empty);
                }

                string text = Encoding.UTF8.GetString(content);
                // The byte buffer is zeroed once it has been decoded. The decoded text string is
                // unaffected.
                Array.Clear(content, 0, content.Length);

                // Splitting on LF and trimming CR from each line handles both LF and CRLF endings.
                string[] lines = text.Split('\n');
                List<string> picked = new List<string>();
                bool inExceptionBlock = false;
                int exceptionLines = 0;
                bool inSectionBlock = false;
                int sectionLines = 0;

                // Stops once 18 distinct lines are picked. Duplicates rejected by AddUniqueLine do
                // not count toward that limit.
                for (int i = 0; i < lines.Length && picked.Count < 18; i++)
                {
                    string line = lines[i].TrimEnd('\r');

                    if (line.StartsWith(StringTable.CachedText3418(), StringComparison.Ordinal)
                        || line.StartsWith(StringTable.CachedText3419(), StringComparison.Ordinal)
                        || line.StartsWith(StringTable.CachedText3420(), StringComparison.Ordinal)
                        || line.StartsWith(StringTable.CachedText3421(), StringComparison.Ordinal)
                        || line.StartsWith(StringTable.CachedText3422(), StringComparison.Ordinal))
                    {
                        // Lines with any of these five prefixes are picked on their own, with no
                        // following lines.
                        AddUniqueLine(picked, line);
                    }

                    // An exception header is picked along with up to 3 following lines. Continue
                    // keeps the header from also being tested as a section header.
                    if (line.StartsWith(StringTable.CachedText3423(), StringComparison.Ordinal))
                    {
                        AddUniqueLine(picked, line);
                        inExceptionBlock = true;
                        exceptionLines = 0;
                        continue;
                    }

                    if (inExceptionBlock)
                    {
                        // A blank line or the fourth line after the header ends the block. That
                        // ending line is not dropped: it falls through to the section checks
                        // below.
                        if (line.Length == 0 || exceptionLines >= 3)
                        {
                            inExceptionBlock = false;
                        }
                        else
                        {
                            AddUniqueLine(picked, line);
                            exceptionLines++;
                            // Lines taken as part of an exception block are never tested as
                            // section headers.
                            continue;
                        }
                    }

                    // A section header is picked along with up to 8 following lines. A blank line
                    // or a line with the table stop prefix ends the section early, and that ending
                    // line is not picked.
                    if (line.StartsWith(StringTable.CachedText3424(), StringComparison.Ordinal))
                    {
                        AddUniqueLine(picked, line);
                        inSectionBlock = true;
                        sectionLines = 0;
                    }
                    else if (inSectionBlock)
                    {
                        if (line.Length == 0 || line.StartsWith(StringTable.CachedText3425(), StringComparison.Ordinal) || sectionLines >= 8)
                        {
                            inSectionBlock = false;
                        }
                        else
                        {
                            AddUniqueLine(picked, line);
                            sectionLines++;
                        }
                    }
                }

                // The header records the file name, the byte length and the hash. A summary can
                // therefore be matched to a file even when no lines were picked.
                string header = StringTable.CachedText3426() + fileName + StringTable.CachedText3006() + length.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText1417() + hash;
                if (picked.Count == 0)
                    return header + StringTable.CachedText3427();

                // The same table separator comes before the first line and between lines.
                return header + StringTable.CachedText1432() + string.Join(StringTable.CachedText1432(), picked.ToArray());
            }
            catch (Exception ex)
            {
                // Any unexpected failure, including a decoding failure, yields a status line
                // naming only the exception type.
                return StringTable.CachedText3428() + ex.GetType().Name;
            }
        }

        private static string ExtractLogSection(int launchId, uint marker, DateTime notBefore, DateTime notAfter, out string section)
        {
            // Passes the same base data folder that ReadCachedLogSummary builds. Folder layout and
            // matching are left to LogExtractor.
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.CachedText1678());
            return LogExtractor.Extract(dataFolder, launchId, marker, notBefore, notAfter, out section);
        }

        private static string TruncateFirstLine(string text)
        {
            // Returns the first line, cut at the first CR or LF and capped at 240 characters. For
            // example, a 300-character text with no line break yields its first 240 characters.
            if (string.IsNullOrEmpty(text))
                return StringTable.CachedText3429();

            int lineBreak = text.IndexOfAny(new[] { '\r', '\n' });
            string firstLine = lineBreak >= 0 ? text.Substring(0, lineBreak) : text;
            return firstLine.Length > 240 ? firstLine.Substring(0, 240) : firstLine;
        }

        private static void AddUniqueLine(List<string> lines, string line)
        {
            if (lines == null || string.IsNullOrWhiteSpace(line))
                return;

            // Each line is sanitized, trimmed and capped at 600 characters plus a marker before
            // the duplicate check. Two lines that differ only in masked parts therefore count as
            // one.
            string cleaned = SanitizeLogLine(line).Trim();
            if (cleaned.Length > 600)
                cleaned = cleaned.Substring(0, 600) + StringTable.CachedText1871();

            // List.Contains compares ordinally and case-sensitively, and costs linear time. That
            // is acceptable with at most 18 entries.
            if (!lines.Contains(cleaned))
                lines.Add(cleaned);
        }

        private static string SanitizeLogLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return string.Empty;

            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

            // CR and LF become spaces, so the cleaned text stays on one line. NUL becomes '?'.
            string result = line.Replace('\r', ' ').Replace('\n', ' ').Replace('\0', '?');
            // The profile folder is replaced first. Any AppData path that lies inside the profile
            // folder is therefore already rewritten before the next two replacements run.
            result = ReplaceIgnoreCase(result, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringTable.CachedText1553());
            result = ReplaceIgnoreCase(result, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.CachedText1552());
            result = ReplaceIgnoreCase(result, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.CachedText1551());
            // The remaining replacements use patterns and replacement texts from the string table.
            // They run in this order, all case-insensitively, and five of them share one
            // replacement text.
            result = Regex.Replace(result, StringTable.CachedText3430(), StringTable.CachedText3431(), options);
            result = Regex.Replace(result, StringTable.CachedText3432(), StringTable.CachedText3433(), options);
            result = Regex.Replace(result, StringTable.CachedText3434(), StringTable.CachedText3433(), options);
            result = Regex.Replace(result, StringTable.CachedText3435(), StringTable.CachedText3433(), options);
            result = Regex.Replace(result, StringTable.CachedText3436(), StringTable.CachedText3433(), options);
            result = Regex.Replace(result, StringTable.CachedText3437(), StringTable.CachedText3433(), options);
            result = Regex.Replace(result, StringTable.CachedText3438(), StringTable.CachedText3439(), options);
            return result;
        }

        private static string ReplaceIgnoreCase(string text, string search, string replacement)
        {
            // An empty search would make IndexOf match at the same position forever. This guard
            // also covers a folder lookup that returns an empty string.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
                return text;

            StringBuilder builder = new StringBuilder();
            int position = 0;
            while (true)
            {
                int match = text.IndexOf(search, position, StringComparison.OrdinalIgnoreCase);
                if (match < 0)
                {
                    builder.Append(text, position, text.Length - position);
                    return builder.ToString();
                }

                builder.Append(text, position, match - position).Append(replacement);
                position = match + search.Length;
            }
        }

        private Task PumpStreamAsync(StreamReader reader, string label, string stream, LaunchDiagnostics diagnostics)
        {
            // A null reader yields an already completed task, so callers can await both streams
            // the same way.
            if (reader == null)
                return Task.FromResult(0);

            return Task.Run(() => ReadProcessOutputLines(reader, label, stream, diagnostics));
        }

        private void AttachOutputHandlers(Process process, string label)
        {
            if (process == null)
                return;

            // One LaunchDiagnostics is shared by the stdout and stderr handlers of this process
            // through their closures. It is not returned to the caller.
            LaunchDiagnostics diagnostics = new LaunchDiagnostics();
            process.OutputDataReceived += (sender, e) => OnOutputDataReceived(label, diagnostics, e);
            process.ErrorDataReceived += (sender, e) => OnErrorDataReceived(label, diagnostics, e);
        }

        private void BeginReadingOutput(Process process, string label)
        {
            try
            {
                // The Process API throws if output is not redirected or asynchronous reading has
                // already started. That failure is logged with the label instead of being thrown.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                AppendLauncherLog(label + StringTable.CachedText3440() + ex.Message);
            }
        }

        private void HandleProcessOutput(string label, string stream, string line, LaunchDiagnostics diagnostics)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            // Each stream has its own continuation flag, chosen here by comparing the stream name
            // to a table value.
            bool isError = stream.Equals(StringTable.CachedText3441(), StringComparison.OrdinalIgnoreCase);
            bool inChatContinuation = isError ? diagnostics.ErrorChatContinuation : diagnostics.OutputChatContinuation;

            // A trigger line turns continuation mode on for its own stream and is itself neither
            // logged nor recorded.
            if (line.IndexOf(StringTable.CachedText3442(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (isError)
                    diagnostics.ErrorChatContinuation = true;
                else
                    diagnostics.OutputChatContinuation = true;
                return;
            }

            // While in continuation mode, lines are dropped until one that starts a new log
            // record. That line clears the mode and is processed normally.
            if (inChatContinuation && !StartsLogRecord(line))
                return;

            if (isError)
                diagnostics.ErrorChatContinuation = false;
            else
                diagnostics.OutputChatContinuation = false;

            // The two key-failure flags are set only for the process whose label matches the table
            // value. Once set, they are never cleared here.
            if (label.Equals(StringTable.CachedText2591(), StringComparison.OrdinalIgnoreCase) && line.IndexOf(StringTable.CachedText3443(), StringComparison.OrdinalIgnoreCase) >= 0)
                diagnostics.SecureKeySizeFailure = true;

            if (label.Equals(StringTable.CachedText2591(), StringComparison.OrdinalIgnoreCase) && line.IndexOf(StringTable.CachedText3444(), StringComparison.OrdinalIgnoreCase) >= 0)
                diagnostics.SecureBridgeKeyFailure = true;

            string securityLine;
            // Security lines are taken only from the error stream. A later match overwrites an
            // earlier one.
            if (isError && TryExtractSecurityLine(line, out securityLine))
                diagnostics.SecurityLine = securityLine;

            // This test is case-sensitive, unlike the trigger and key tests above.
            if (line.IndexOf(StringTable.CachedText3445(), StringComparison.Ordinal) >= 0 && diagnostics != null)
                diagnostics.ConnectFailed = true;

            // Lines over 1200 characters are cut to 1200 plus a marker. For example, a
            // 1500-character line keeps its first 1200. The same text goes to both the recent-line
            // buffer and the log.
            string shownLine = line.Length > 1200 ? line.Substring(0, 1200) + StringTable.CachedText1871() : line;
            if (diagnostics != null)
                diagnostics.AppendRecentLine(stream, shownLine);

            AppendLauncherLog(label + StringTable.CachedText84() + stream + StringTable.CachedText2346() + shownLine);
        }

        /// <summary>
        /// A line qualifies when, after trimming, it starts with the table prefix, and the text
        /// after that prefix equals one of 13 exact messages or starts with one of 9 message
        /// prefixes. All comparisons are ordinal. On success the whole trimmed line is returned,
        /// prefix included.
        /// </summary>
        private static bool TryExtractSecurityLine(string line, out string securityLine)
        {
            securityLine = null;
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string trimmed = line.Trim();
            string prefix = StringTable.CachedText3446();
            if (!trimmed.StartsWith(prefix, StringComparison.Ordinal))
                return false;

            string body = trimmed.Substring(prefix.Length);
            string[] exactMessages =
            {
                StringTable.CachedText3447(), StringTable.CachedText3448(), StringTable.CachedText3449(),
                StringTable.CachedText3450(), StringTable.CachedText3451(), StringTable.CachedText3452(),
                StringTable.CachedText3453(), StringTable.CachedText3454(), StringTable.CachedText3455(),
                StringTable.CachedText3456(), StringTable.CachedText3457(), StringTable.CachedText3458(),
                StringTable.CachedText3459()
            };
            string[] messagePrefixes =
            {
                StringTable.CachedText3460(), StringTable.CachedText3461(), StringTable.CachedText3462(),
                StringTable.CachedText3463(), StringTable.CachedText3464(), StringTable.CachedText3465(),
                StringTable.CachedText3466(), StringTable.CachedText3467(), StringTable.CachedText3468()
            };

            if (!exactMessages.Contains(body, StringComparer.Ordinal)
                && !messagePrefixes.Any(messagePrefix => body.StartsWith(messagePrefix, StringComparison.Ordinal)))
                return false;

            securityLine = trimmed;
            return true;
        }
    }
}
