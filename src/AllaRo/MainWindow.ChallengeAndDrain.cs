/*
 * Handles several MainWindow duties: getting a challenge token before play, rebuilding the version
 * list, loading version profiles, and draining background work before the window closes. The token
 * comes from an embedded TurnstileDialog when the WebView runtime works. Otherwise the system
 * browser posts it back to a one-shot local HttpListener, and the shared webView2Broken flag makes
 * later calls skip the embedded dialog after one failure. Closing awaits the coordinator UI
 * retirement and the active play task against one shared delay. It then either reopens the login
 * form or closes the window and shuts the application down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web;
using GarleRen.Coordinator.Protocol;
using Integrity;
using App.Strings;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        private int WriteStoredHashLog(string logsRoot)
        {
            // Delegates to DrainDiagnostics, handing it AppendLauncherLog as the sink for its
            // messages; the returned int is passed through unchanged.
            return DrainDiagnostics.WriteStoredHashLog(logsRoot, AppendLauncherLog);
        }

        private void UpdateOnlineCount(string count)
        {
            OnlinePlayersText.Text = count;
        }

        private void HideIfIdle(bool windowShown)
        {
            // Hides only while a coordinator game is running, the window is shown and no close is
            // under way; if any condition is false the window is left as is.
            if (!isClosing && coordinatorGameRunning && windowShown)
            {
                Hide();
            }
        }

        private void SendSlowLaunchReport(string detail)
        {
            ReportClient.SendReport(StringTable.akj(), detail, AppendLauncherLog, 4000);
        }

        private void InvokeIfAlive(Action action)
        {
            try
            {
                // The action runs synchronously on the calling thread rather than being
                // marshalled; this check only skips it once closing has begun or the dispatcher is
                // shutting down.
                if (isClosing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                action();
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the action is logged instead of propagating;
                // other exception types still propagate to the caller.
                AppendLauncherLog(StringTable.akK() + ex.Message);
            }
        }

        private void RefreshVersionList(List<LauncherVersionItem> loadedVersions, List<LauncherVersionItem> optifineVersions, List<LauncherVersionItem> remoteProfiles)
        {
            // Captured before the list is rebuilt and handed to ApplyVersionFilter at the end, so
            // the previous selection is available after the rebuild.
            LauncherVersionItem selected = VersionComboBox.SelectedItem as LauncherVersionItem;
            // GarleRen client entries are kept. Every other entry is rebuilt from the three lists
            // passed in on each refresh.
            allLauncherVersions.RemoveAll(item => !item.IsGarleRenClient);
            allLauncherVersions.AddRange(loadedVersions);
            allLauncherVersions.AddRange(optifineVersions);
            allLauncherVersions.AddRange(remoteProfiles);
            // ScanInstalledVersions is called after the merge and before
            // installedVanillaVersionIds is read in the loop below.
            ScanInstalledVersions();
            foreach (string installedId in installedVanillaVersionIds)
            {
                bool listed = false;
                foreach (LauncherVersionItem item in allLauncherVersions)
                {
                    // Only plain entries count as a match, compared case-insensitively; an
                    // installed id such as 1.20.1 that appears only as an OptiFine or remote
                    // profile entry is still added below as its own installed item.
                    if (!item.IsOptiFine && !item.IsRemoteProfile && item.Id.Equals(installedId, StringComparison.OrdinalIgnoreCase))
                    {
                        listed = true;
                        break;
                    }
                }

                if (!listed)
                {
                    // Locally installed versions that none of the three lists names are appended,
                    // so they appear in the list anyway.
                    allLauncherVersions.Add(new LauncherVersionItem
                    {
                        Id = installedId,
                        DisplayName = installedId,
                        Type = StringTable.aFp(),
                        TypeLabel = StringTable.akk(),
                        SecondaryText = StringTable.akL(),
                        IsGarleRenClient = false,
                        IsInstalled = true
                    });
                }
            }

            ApplyVersionFilter(selected);
        }

        private async void NewsButton_Click(object sender, RoutedEventArgs e)
        {
            HighlightNavButton(BtnNews);
            AnimatePanelSwitch(currentPanel, NewsPanel, true);
            await RefreshNewsAsync();
        }

        private async Task<string> FetchChallengeTokenAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The timeout is linked to the caller's token and started before the dialog, so caller
            // cancellation or MaximumDisplayTime elapsing cancels both paths; the browser fallback
            // only gets whatever time remains.
            timeoutCts.CancelAfter(ChallengeTimer.MaximumDisplayTime);
            if (!webView2Broken && TurnstileDialog.IsRuntimeAvailable())
            {
                try
                {
                    TurnstileDialog dialog = new();
                    string webViewToken = await dialog.ShowForTokenAsync(this, StringTable.aER(), ChallengeTimer.MaximumDisplayTime, timeoutCts.Token).ConfigureAwait(true);
                    // A timeout surfacing here throws OperationCanceledException, which the catch
                    // below rethrows instead of falling back to the browser.
                    timeoutCts.Token.ThrowIfCancellationRequested();
                    if (!dialog.InitializationFailed)
                    {
                        return webViewToken;
                    }

                    // The failure is remembered on the window, so this call and every later one go
                    // straight to the browser path.
                    webView2Broken = true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Any other exception from the dialog is treated like an initialization
                    // failure and falls through to the browser path.
                    webView2Broken = true;
                }
            }

            return await FetchChallengeTokenInBrowserAsync(StringTable.aER(), timeoutCts.Token).ConfigureAwait(true);
        }

        private async Task<string> FetchChallengeTokenInBrowserAsync(string page, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            using (HttpListener listener = new HttpListener())
            {
                // The port ranges from 20000 to 49999, since Next(30000) excludes its upper bound;
                // if the port is in use, Start throws and nothing here catches it.
                int port = 20000 + new Random().Next(30000);
                // The GUID segment gives each call its own callback path; requests to any other
                // path under the listener prefix get a 400 and do not end the wait.
                string routePath = "/" + Guid.NewGuid().ToString("N") + StringTable.CachedText158();
                string pageUrl = string.Concat("http://127.0.0.1:", port.ToString(), routePath);
                listener.Prefixes.Add(string.Concat("http://127.0.0.1:", port.ToString(), StringTable.CachedText158()));
                listener.Start();
                Task<HttpListenerContext> contextTask = null;
                // Cancellation closes the listener, which makes a pending GetContextAsync fault;
                // the exception filter below turns that into a null result.
                using (cancellation.Register(() =>
                {
                    try
                    {
                        listener.Close();
                    }
                    catch
                    {
                    }
                }))
                {
                    try
                    {
                        try
                        {
                            cancellation.ThrowIfCancellationRequested();
                            // Opens the page in the default browser, passing the escaped local
                            // callback URL as a query parameter.
                            Process.Start(page + "turnstile.html?siteKey=" + Uri.EscapeDataString(pageUrl));

                            // Up to 8 requests are served; each rejected one is answered with 400
                            // and the loop waits for the next, and after 8 rejections the method
                            // returns null.
                            for (int attempt = 0; attempt < 8; attempt++)
                            {
                                contextTask = listener.GetContextAsync();
                                HttpListenerContext context = await contextTask.ConfigureAwait(true);
                                // Cleared once the request has arrived, so the finally block only
                                // awaits a request that is still pending.
                                contextTask = null;
                                cancellation.ThrowIfCancellationRequested();
                                string queryValue = context.Request.QueryString[StringTable.akm()] ?? string.Empty;
                                // Accepted only for the expected method on the exact route, with a
                                // value of 1 to 4096 characters made of letters, digits, '-' or
                                // '_'; a value containing '+' or '=' is rejected.
                                bool accepted = context.Request.HttpMethod == StringTable.akN() &&
                                    context.Request.Url.AbsolutePath == routePath &&
                                    queryValue.Length > 0 &&
                                    queryValue.Length <= 4096 &&
                                    queryValue.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_');
                                try
                                {
                                    context.Response.StatusCode = accepted ? 200 : 400;
                                    byte[] responseBytes = Encoding.UTF8.GetBytes(StringTable.akn());
                                    context.Response.ContentType = StringTable.akO();
                                    context.Response.ContentLength64 = responseBytes.Length;
                                    await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length, cancellation).ConfigureAwait(true);
                                }
                                finally
                                {
                                    // Closing in finally answers the browser even when the write
                                    // fails or is cancelled.
                                    context.Response.Close();
                                }

                                if (accepted)
                                {
                                    cancellation.ThrowIfCancellationRequested();
                                    return queryValue;
                                }
                            }

                            return null;
                        }
                        catch (Exception) when (cancellation.IsCancellationRequested)
                        {
                            // Any exception raised while cancellation is requested, including from
                            // the closed listener, yields null rather than throwing; other
                            // exceptions propagate.
                            return null;
                        }
                    }
                    finally
                    {
                        listener.Close();
                        if (contextTask != null)
                        {
                            try
                            {
                                // Awaiting the abandoned GetContextAsync after Close observes its
                                // exception, so it is not left unobserved.
                                await contextTask.ConfigureAwait(true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        private async Task DrainBeforeCloseAsync()
        {
            // One delay task serves both waits below, so their combined time is bounded by a
            // single WindowCloseDrainMilliseconds interval; if the coordinator wait uses it up,
            // the play-task wait returns at once.
            Task drainDelay = Task.Delay(WindowCloseDrainMilliseconds);
            try
            {
                // Read once with Volatile.Read, so the null check and the RetireAsync call see the
                // same instance even if the field is replaced concurrently.
                var coordinatorUiSnapshot = System.Threading.Volatile.Read(ref coordinatorUi);
                if (coordinatorUiSnapshot != null)
                {
                    var shutdownTask = coordinatorUiSnapshot.RetireAsync();
                    Task completed = await Task.WhenAny(shutdownTask, drainDelay);
                    if (!ReferenceEquals(completed, shutdownTask))
                    {
                        AppendLauncherLog("The Coordinator UI shutdown was still draining when the 500 millisecond close barrier ended; Dispose continues observing it, and Select tyT : class await iS(tyT arg) { await iS(arg); return arg; } Select returns a separately awaitable handle without replacing transferred ownership. A faulted task already moved through its completion source.");
                    }
                    else if (shutdownTask.IsFaulted)
                    {
                        AppendLauncherLog("The Coordinator UI shutdown faulted; its unhandled exception remains visible to the owning runtime Task.");
                        // Reading Exception marks the fault as observed, so it is not reported as
                        // an unobserved task exception.
                        _ = shutdownTask.Exception;
                    }
                }

                // Copied to a local, so the task compared after WhenAny is the same one that was
                // passed in.
                Task activeTask = activePlayTask;
                var activePlayCompleted = Task.WhenAny(activeTask, drainDelay);
                if (!ReferenceEquals(await activePlayCompleted, activeTask))
                {
                    AppendLauncherLog("Minecraft was still starting or rendezvousing after the 500 millisecond close barrier ended; startup retains ownership of its process, elevation, relay, and machine proof.");
                }
                else if (activeTask.IsFaulted)
                {
                    AppendLauncherLog("The Minecraft start observer faulted; its exception is being preserved by its owning task.");
                    _ = activeTask.Exception;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged; the finally block still performs the
                // close or the login reopen.
                AppendLauncherLog(StringTable.akq() + ex.GetType().Name);
            }
            finally
            {
                // Set in finally so it holds on every path, including a failed drain, before the
                // login form is reopened or the window is closed.
                closeDrainComplete = true;
                if (reopenLoginAfterClose)
                {
                    // Queued with BeginInvoke, so the login form opens after this method returns;
                    // the window is not closed on this branch.
                    Dispatcher.BeginInvoke(new Action(LaunchLoginForm));
                }
                else
                {
                    try
                    {
                        // Close and Shutdown are wrapped separately, so a failure in one does not
                        // skip the other.
                        Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        Application.Current?.Shutdown();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task<Dictionary<string, object>> LoadVersionJsonAsync(LauncherVersionItem version)
        {
            try
            {
                string metaDir = Path.Combine(vanillaVersionsFolder, version.Id);
                // CreateDirectory does nothing when the folder already exists, and it gives the
                // download a folder to write into.
                Directory.CreateDirectory(metaDir);
                string jsonPath = Path.Combine(metaDir, version.Id + ".json");
                // Remote profiles are downloaded again on every load even when a copy exists;
                // other versions download only when no file is cached.
                if (!File.Exists(jsonPath) || version.IsRemoteProfile)
                {
                    bool downloaded = await DownloadFileAsync(version.Url, jsonPath).ConfigureAwait(true);
                    // A failed download falls back to any existing file, so a remote profile keeps
                    // its earlier cached copy; null is returned only when no file exists.
                    if (!downloaded && !File.Exists(jsonPath))
                        return null;
                }
                string jsonText = File.ReadAllText(jsonPath);
                // Any read or parse error is caught below and also yields null, so callers only
                // need to check for null.
                return AsDictionary(jsonSerializer.DeserializeObject(jsonText));
            }
            catch (Exception ex)
            {
                AppendLauncherLog("Failed to read version profile: " + ex.Message);
                return null;
            }
        }
    }
}
