using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Strings;
using Integrity;

namespace AllaRo
{
    public partial class MainWindow
    {
        /// <summary>
        /// The download is tried first and the cached copy on disk second. Whatever is left goes to
        /// ParseRemoteProfiles, and that is null when both sources fail or come back blank.
        /// </summary>
        private async Task<List<LauncherVersionItem>> LoadRemoteVersionProfilesAsync()
        {
            string cacheContent = null;
            try
            {
                AppendLauncherLog(StringTable.aMy());
                cacheContent = await FetchVersionManifestAsync(RemoteVersionProfileManifestUrls, false, StringTable.aMZ()).ConfigureAwait(false);
                // Only non-blank content replaces the cache, so an empty response never overwrites
                // a good cached copy.
                if (!string.IsNullOrWhiteSpace(cacheContent))
                {
                    WriteTextFileSafely(remoteVersionProfilesCacheFile, cacheContent, StringTable.aMz());
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.amA() + ex.Message);
            }

            // The cache is read only when the download threw or returned blank text.
            if (string.IsNullOrWhiteSpace(cacheContent) && File.Exists(remoteVersionProfilesCacheFile))
            {
                try
                {
                    AppendLauncherLog(StringTable.ama());
                    cacheContent = File.ReadAllText(remoteVersionProfilesCacheFile);
                }
                catch (Exception ex)
                {
                    AppendLauncherLog(StringTable.amB() + ex.Message);
                }
            }

            if (string.IsNullOrWhiteSpace(cacheContent))
            {
                AppendLauncherLog(StringTable.amb());
            }

            return ParseRemoteProfiles(cacheContent);
        }

        /// <summary>
        /// This is async void, so no exception may escape to a caller. The cached image is applied
        /// first so an avatar shows before the download finishes.
        /// </summary>
        private async void LoadPlayerAvatar()
        {
            AvatarImageSource imageHolder = new AvatarImageSource();
            imageHolder.Owner = this;
            try
            {
                // Characters matching the pattern are replaced so the username can serve as a file
                // name. A null username falls back to a fixed name.
                imageHolder.cachePath = Path.Combine(launcherFolder, StringTable.amC(), Regex.Replace(username ?? StringTable.amc(), StringTable.amD(), StringTable.ea()) + StringTable.CachedText144());
                // A missing or unreadable cached image is ignored, and the download below still
                // runs.
                try
                {
                    BitmapImage cached = await Task.Run(() => imageHolder.LoadCachedSkinImage()).ConfigureAwait(false);
                    ApplyBitmap(cached);
                }
                catch
                {
                }

                // Both sources are given to LoadFirstImageAsync. A null result leaves whatever
                // image is already applied.
                BitmapImage downloaded = await LoadFirstImageAsync(new string[]
                {
                    StringTable.amd() + username + StringTable.amE(),
                    StringTable.ame() + username + StringTable.amE()
                }, 64).ConfigureAwait(false);
                if (downloaded != null)
                {
                    ApplyBitmap(downloaded);
                    // Caching is best effort because the downloaded image is already applied.
                    // FileMode.Create truncates any older cached file.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(imageHolder.cachePath));
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(downloaded));
                        using (FileStream stream = new FileStream(imageHolder.cachePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            encoder.Save(stream);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException) when (launcherLifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.amF() + ex.Message);
            }
        }

        private async Task OfferRepairAsync(CoordinatorStatus facts)
        {
            ConfirmationDialogRunner prompt = new ConfirmationDialogRunner();
            prompt.Window = this;
            prompt.facts = facts;
            try
            {
                // Only one caller at a time gets past this gate. Every path that ends without a
                // repair resets the flag to 0 so the offer can be made again. After a successful
                // check the flag stays 1 and the offer is not repeated.
                if (Interlocked.CompareExchange(ref repairOffered, 1, 0) != 0)
                {
                    return;
                }

                // The report is sent before the user answers, so it goes out even when the repair
                // is declined. A null drain summary is replaced by fixed text.
                ReportClient.SendReport(StringTable.amf(), StringTable.amG() + prompt.facts.BuildReport() + StringTable.als() + (DrainDiagnostics.LastDrainSummary ?? StringTable.CachedText69()), AppendLauncherLog, 0);
                prompt.answer = MessageBoxResult.None;
                // The dialog is awaited on the UI thread: RunOnUiThread would only queue it from a
                // worker thread, and the answer would be read before the user gave it.
                await Dispatcher.InvokeAsync(new Action(prompt.ShowConfirmationDialog));
                // Any answer other than Yes counts as declining, including closing the dialog.
                if (prompt.answer != MessageBoxResult.Yes)
                {
                    AppendLauncherLog(StringTable.amg());
                    Interlocked.Exchange(ref repairOffered, 0);
                    return;
                }

                AppendLauncherLog(StringTable.amH() + prompt.facts.BuildReport());
                if (!await UpdateChecker.RunUpdateCheckOnce(AppendLauncherLog, true))
                {
                    ReportClient.SendReport(StringTable.amh(), StringTable.amG() + prompt.facts.BuildReport(), AppendLauncherLog, 0);
                    ShowErrorMessage(StringTable.amI());
                    Interlocked.Exchange(ref repairOffered, 0);
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(StringTable.ami() + ex.GetType().Name);
                Interlocked.Exchange(ref repairOffered, 0);
            }
        }

        private async void StartPlay()
        {
            // At most one play task runs, and a click while it is running is ignored.
            if (!activePlayTask.IsCompleted)
            {
                return;
            }

            Task playTask = CheckAndRepairAsync();
            activePlayTask = playTask;
            try
            {
                await playTask;
            }
            finally
            {
                // The reset happens only if no newer task replaced this one, so a later task is
                // never marked complete.
                if (activePlayTask == playTask)
                {
                    activePlayTask = Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// The result is shown only if owned is still the current session, so a reply for a
        /// replaced session is dropped.
        /// </summary>
        private async Task RequestReturnToGameAsync(LocalUiSession owned)
        {
            ReturnToGameButton.IsEnabled = false;
            try
            {
                OperationStatus result = await owned.ReturnToGameAsync(launcherLifetime.Token);
                if (!isClosing && ReferenceEquals(Volatile.Read(ref coordinatorUi), owned)
                    && result.Error != global::GarleRen.Coordinator.Protocol.UiErrorCode.None)
                    ShowErrorMessage(result.Message);
            }
            catch (OperationCanceledException) { }
            catch (LaunchException ex)
            {
                AppendLauncherLog("Return failed: " + ex.Code.ToString());
                if (!isClosing) ShowErrorMessage(ex.Message);
            }
            catch { if (!isClosing) ShowErrorMessage("Launcher coordinator is busy. Press Return to Game again in a moment."); }
            finally
            {
                // The button comes back only while the game still runs under the same session.
                ReturnToGameButton.IsEnabled = !isClosing && coordinatorGameRunning
                    && ReferenceEquals(Volatile.Read(ref coordinatorUi), owned);
            }
        }

        private async Task<string> ResolveOptiFineDownloadUrlAsync(LauncherVersionItem selectedVersion)
        {
            string fileName = selectedVersion.OptiFineFileName;
            // Without a stored page URL, a URL is built from the escaped file name. The method
            // returns null when the page is blank or has no matching link.
            string pageUrl = !string.IsNullOrWhiteSpace(selectedVersion.OptiFineDownloadPageUrl)
                ? selectedVersion.OptiFineDownloadPageUrl
                : StringTable.aey() + Uri.EscapeDataString(fileName);
            string page = await DownloadTextAsync(NormalizeDownloadUrl(pageUrl), TimeSpan.FromSeconds(30.0)).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(page))
            {
                return null;
            }

            // The file name is regex-escaped so that dots and other symbols in it match literally.
            string pattern = StringTable.amK() + Regex.Escape(fileName) + StringTable.amk();
            Match match = Regex.Match(page, pattern, RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                AppendLauncherLog(StringTable.amL() + fileName);
                return null;
            }

            return NormalizeDownloadUrl(match.Groups[StringTable.aFi()].Value);
        }

        private async void ReturnToGame()
        {
            // This follows the same single-task rule as StartPlay: a second request while one is
            // pending is dropped.
            if (isClosing || !coordinatorGameRunning || !coordinatorReturnTask.IsCompleted) return;
            LocalUiSession owned = Volatile.Read(ref coordinatorUi);
            if (owned == null) return;
            Task returnTask = RequestReturnToGameAsync(owned);
            coordinatorReturnTask = returnTask;
            try
            {
                await returnTask;
            }
            finally
            {
                if (coordinatorReturnTask == returnTask)
                {
                    coordinatorReturnTask = Task.CompletedTask;
                }
            }
        }

        private async Task CheckAndRepairAsync()
        {
            if (coordinatorCloseFailed) { ShowErrorMessage(StringTable.aml()); PlayButton.IsEnabled = false; return; }
            // launchOperationInFlight closes the gap between the isLaunching check and setting it.
            // The finally block always clears it. After the coordinator launch, isLaunching is not
            // reset here, so the button state follows what that call leaves.
            if (!isClosing && !launcherLifetime.IsCancellationRequested && !isLaunching && Interlocked.CompareExchange(ref launchOperationInFlight, 1, 0) == 0)
            {
                try
                {
                    isLaunching = true;
                    PlayButton.IsEnabled = false;
                    if (!LaunchPrecheck.Passes(out LaunchPrecheck.PrecheckFailure failure))
                    {
                        AppendLauncherLog("Launch safety refused: " + failure.ToString());
                        isLaunching = false;
                        ShowErrorMessage(StringTable.vu());
                    }
                    else
                    {
                        AppendLauncherLog("[Safety] Required launch lease safety gate passed before Java bootstrap.");
                        DateTime lastEnd = lastSessionEndUtc;
                        // This enforces a 15 s gap after the previous session ended. If it ended 6
                        // s ago, the wait is about 9000 ms.
                        if (lastEnd != DateTime.MinValue && DateTime.UtcNow - lastEnd < TimeSpan.FromSeconds(15.0))
                        {
                            int waitMilliseconds = (int)(TimeSpan.FromSeconds(15.0) - (DateTime.UtcNow - lastEnd)).TotalMilliseconds;
                            AppendLauncherLog("Waiting " + waitMilliseconds + "ms before launch to protect the previous Minecraft session...");
                            while (waitMilliseconds > 0 && !isClosing && !launcherLifetime.IsCancellationRequested)
                            {
                                // Adding 999 before dividing rounds up, so 8500 ms shows as 9s and
                                // 1 ms as 1s.
                                SetProgress(0, "Waiting " + (waitMilliseconds + 999) / 1000 + "s before launch...");
                                await Task.Delay(Math.Min(1000, waitMilliseconds));
                                // The remaining time is recomputed from the field rather than
                                // lastEnd, so a newer session end lengthens the wait.
                                waitMilliseconds = (int)(TimeSpan.FromSeconds(15.0) - (DateTime.UtcNow - lastSessionEndUtc)).TotalMilliseconds;
                            }
                            if (isClosing || launcherLifetime.IsCancellationRequested)
                                return;
                        }
                        try
                        {
                            // True means the launch must stop. An exception from the check is only
                            // logged, and the launch goes on.
                            if (await UpdateChecker.RunUpdateCheck(AppendLauncherLog))
                            {
                                AppendLauncherLog("Update check stopped the launch: the launcher is closing for an update or a blocking failure.");
                                isLaunching = false;
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLauncherLog(StringTable.amp() + ex.Message);
                        }
                        if (!isClosing && !launcherLifetime.IsCancellationRequested)
                        {
                            await LaunchThroughCoordinatorAsync();
                        }
                        else
                        {
                            isLaunching = false;
                        }
                    }
                }
                catch (OperationCanceledException) when (launcherLifetime.IsCancellationRequested)
                {
                    isLaunching = false;
                }
                catch (Exception ex)
                {
                    AppendLauncherLog("Play failed: " + ex.GetType().Name);
                    isLaunching = false;
                    if (!isClosing)
                    {
                        ShowErrorMessage(StringTable.amq());
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref launchOperationInFlight, 0);
                    if (!isClosing)
                    {
                        PlayButton.IsEnabled = !isLaunching && !coordinatorCloseFailed;
                    }
                }
            }
        }

        private async Task<string> SearchJavaRuntimeAsync(int requiredMajor, string preferredComponent, string label)
        {
            // Candidates are tried in the order given, the first non-blank path wins, and null
            // means none was found.
            foreach (string currentCandidate in GetJavaRuntimeComponents(requiredMajor, preferredComponent))
            {
                SetProgress(80, string.Format(StringTable.amR(), requiredMajor));
                string javaPath = await FindJavaComponentAsync(currentCandidate, requiredMajor).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(javaPath))
                {
                    AppendLauncherLog(string.Format(StringTable.amr(), javaPath, label, currentCandidate, requiredMajor));
                    return javaPath;
                }

                AppendLauncherLog(string.Format(StringTable.amS(), currentCandidate, requiredMajor));
            }

            return null;
        }
    }
}
