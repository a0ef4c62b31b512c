using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Resources;
using Integrity;

namespace AllaRo
{
    public partial class MainWindow
    {
        private async Task<List<LauncherVersionItem>> LoadRemoteVersionProfilesAsync()
        {
            string cacheContent = null;
            try
            {
                AppendLauncherLog(LauncherText.StringTable.aMy());
                cacheContent = await FetchVersionManifestAsync(RemoteVersionProfileManifestUrls, false, LauncherText.StringTable.aMZ()).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(cacheContent))
                {
                    WriteTextFileSafely(remoteVersionProfilesCacheFile, cacheContent, LauncherText.StringTable.aMz());
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(LauncherText.StringTable.amA() + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(cacheContent) && File.Exists(remoteVersionProfilesCacheFile))
            {
                try
                {
                    AppendLauncherLog(LauncherText.StringTable.ama());
                    cacheContent = File.ReadAllText(remoteVersionProfilesCacheFile);
                }
                catch (Exception ex2)
                {
                    AppendLauncherLog(LauncherText.StringTable.amB() + ex2.Message);
                }
            }

            if (string.IsNullOrWhiteSpace(cacheContent))
            {
                AppendLauncherLog(LauncherText.StringTable.amb());
            }

            return ParseRemoteProfiles(cacheContent);
        }

        private async void LoadPlayerAvatar()
        {
            AvatarImageSource imageHolder = new AvatarImageSource();
            imageHolder.Owner = this;
            try
            {
                imageHolder.cachePath = Path.Combine(launcherFolder, LauncherText.StringTable.amC(), Regex.Replace(username ?? LauncherText.StringTable.amc(), LauncherText.StringTable.amD(), LauncherText.StringTable.ea()) + LauncherText.StringTable.CachedText144());
                try
                {
                    BitmapImage cached = await Task.Run(() => imageHolder.LoadCachedSkinImage()).ConfigureAwait(false);
                    ApplyBitmap(cached);
                }
                catch
                {
                }

                BitmapImage downloaded = await LoadFirstImageAsync(new string[]
                {
                    LauncherText.StringTable.amd() + username + LauncherText.StringTable.amE(),
                    LauncherText.StringTable.ame() + username + LauncherText.StringTable.amE()
                }, 64).ConfigureAwait(false);
                if (downloaded != null)
                {
                    ApplyBitmap(downloaded);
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
                AppendLauncherLog(LauncherText.StringTable.amF() + ex.Message);
            }
        }

        private async Task HandleLaunchRequestAsync(CoordinatorStatus facts)
        {
            ConfirmationDialogRunner prompt = new ConfirmationDialogRunner();
            prompt.Window = this;
            prompt.facts = facts;
            try
            {
                if (Interlocked.CompareExchange(ref repairOffered, 1, 0) != 0)
                {
                    return;
                }

                ReportClient.SendReport(LauncherText.StringTable.amf(), LauncherText.StringTable.amG() + prompt.facts.BuildReport() + LauncherText.StringTable.als() + (DrainDiagnostics.LastDrainSummary ?? LauncherText.StringTable.CachedText69()), AppendLauncherLog, 0);
                prompt.answer = MessageBoxResult.None;
                RunOnUiThread(prompt.ShowConfirmationDialog);
                if (prompt.answer != MessageBoxResult.Yes)
                {
                    AppendLauncherLog(LauncherText.StringTable.amg());
                    Interlocked.Exchange(ref repairOffered, 0);
                    return;
                }

                AppendLauncherLog(LauncherText.StringTable.amH() + prompt.facts.BuildReport());
                if (!await UpdateChecker.RunUpdateCheckOnce(AppendLauncherLog, true))
                {
                    ReportClient.SendReport(LauncherText.StringTable.amh(), LauncherText.StringTable.amG() + prompt.facts.BuildReport(), AppendLauncherLog, 0);
                    ShowErrorMessage(LauncherText.StringTable.amI());
                    Interlocked.Exchange(ref repairOffered, 0);
                }
            }
            catch (Exception ex)
            {
                AppendLauncherLog(LauncherText.StringTable.ami() + ex.GetType().Name);
                Interlocked.Exchange(ref repairOffered, 0);
            }
        }

        private async void StartPlay()
        {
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
                if (activePlayTask == playTask)
                {
                    activePlayTask = Task.CompletedTask;
                }
            }
        }

        private async Task RunCoordinatorAsync(LocalUiSession owned)
        {
            ReturnToGameButton.IsEnabled = false;
            try
            {
                OperationStatus result = await owned.FetchLibraryAsync(launcherLifetime.Token);
                if (!isClosing && ReferenceEquals(Volatile.Read(ref coordinatorUi), owned)
                    && result.Error != global::GarleRen.Coordinator.Protocol.UiErrorCode.None)
                    ShowErrorMessage(result.Message);
            }
            catch (OperationCanceledException) { }
            catch (LaunchException ex4)
            {
                AppendLauncherLog("Return failed: " + ex4.Code.ToString());
                if (!isClosing) ShowErrorMessage(ex4.Message);
            }
            catch { if (!isClosing) ShowErrorMessage("Launcher coordinator is busy. Press Return to Game again in a moment."); }
            finally
            {
                ReturnToGameButton.IsEnabled = !isClosing && coordinatorGameRunning
                    && ReferenceEquals(Volatile.Read(ref coordinatorUi), owned);
            }
        }

        private async Task<string> ResolveOptiFineDownloadUrlAsync(LauncherVersionItem selectedVersion)
        {
            string fileName = selectedVersion.OptiFineFileName;
            string pageUrl = !string.IsNullOrWhiteSpace(selectedVersion.OptiFineDownloadPageUrl)
                ? selectedVersion.OptiFineDownloadPageUrl
                : LauncherText.StringTable.aey() + Uri.EscapeDataString(fileName);
            string page = await DownloadTextAsync(NormalizeDownloadUrl(pageUrl), TimeSpan.FromSeconds(30.0)).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(page))
            {
                return null;
            }

            string pattern = LauncherText.StringTable.amK() + Regex.Escape(fileName) + LauncherText.StringTable.amk();
            Match match = Regex.Match(page, pattern, RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                AppendLauncherLog(LauncherText.StringTable.amL() + fileName);
                return null;
            }

            return NormalizeDownloadUrl(match.Groups[LauncherText.StringTable.aFi()].Value);
        }

        private async void ReturnToGame()
        {
            if (isClosing || !coordinatorGameRunning || !coordinatorReturnTask.IsCompleted) return;
            LocalUiSession owned = Volatile.Read(ref coordinatorUi);
            if (owned == null) return;
            Task returnTask = RunCoordinatorAsync(owned);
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
            if (coordinatorCloseFailed) { ShowErrorMessage(LauncherText.StringTable.aml()); PlayButton.IsEnabled = false; return; }
            if (!isClosing && !launcherLifetime.IsCancellationRequested && !isLaunching && Interlocked.CompareExchange(ref launchOperationInFlight, 1, 0) == 0)
            {
                try
                {
                    isLaunching = true;
                    PlayButton.IsEnabled = false;
                    if (!LaunchPrecheck.A(out LaunchPrecheck.PrecheckFailure facts))
                    {
                        AppendLauncherLog("Launch safety refused: " + facts.ToString());
                        ShowErrorMessage(LauncherText.StringTable.vu());
                    }
                    else
                    {
                        AppendLauncherLog("[Safety] Required launch lease safety gate passed before Java bootstrap.");
                        DateTime lastEnd = lastSessionEndUtc;
                        if (lastEnd != DateTime.MinValue && DateTime.UtcNow - lastEnd < TimeSpan.FromSeconds(15.0))
                        {
                            int num5 = (int)(TimeSpan.FromSeconds(15.0) - (DateTime.UtcNow - lastEnd)).TotalMilliseconds;
                            AppendLauncherLog("Waiting " + num5 + "ms before launch to protect the previous Minecraft session...");
                            while (num5 > 0 && !isClosing && !launcherLifetime.IsCancellationRequested)
                            {
                                SetProgress(0, "Waiting " + (num5 + 999) / 1000 + "s before launch...");
                                await Task.Delay(Math.Min(1000, num5));
                                num5 = (int)(TimeSpan.FromSeconds(15.0) - (DateTime.UtcNow - lastSessionEndUtc)).TotalMilliseconds;
                            }
                            if (isClosing || launcherLifetime.IsCancellationRequested)
                                return;
                        }
                        try
                        {
                            if (await UpdateChecker.RunUpdateCheck(AppendLauncherLog))
                            {
                                AppendLauncherLog("Game launched. Launcher background work stopped; close request is ready.");
                                isLaunching = false;
                                return;
                            }
                        }
                        catch (Exception ex5)
                        {
                            AppendLauncherLog(LauncherText.StringTable.amp() + ex5.Message);
                        }
                        if (!isClosing && !launcherLifetime.IsCancellationRequested)
                        {
                            await RunPostLaunchAsync();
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
                catch (Exception ex13)
                {
                    AppendLauncherLog("Play failed: " + ex13.GetType().Name);
                    isLaunching = false;
                    if (!isClosing)
                    {
                        ShowErrorMessage(LauncherText.StringTable.amq());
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
            foreach (string currentCandidate in GetJavaExecutableNames(requiredMajor, preferredComponent))
            {
                SetProgress(80, string.Format(LauncherText.StringTable.amR(), requiredMajor));
                string javaPath = await FindJavaComponentAsync(currentCandidate, requiredMajor).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(javaPath))
                {
                    AppendLauncherLog(string.Format(LauncherText.StringTable.amr(), javaPath, label, currentCandidate, requiredMajor));
                    return javaPath;
                }

                AppendLauncherLog(string.Format(LauncherText.StringTable.amS(), currentCandidate, requiredMajor));
            }

            return null;
        }
    }
}
