using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarleRen.Coordinator.Protocol;
using Integrity;
using StringTable = App.Strings.StringTable;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The launcher's own client: StartPlay refuses a second start while one runs, so this
        /// awaits whichever start is active.
        /// </summary>
        private async Task LaunchGarleRenClientAsync()
        {
            StartPlay();
            await activePlayTask;
        }

        /// <summary>
        /// Runs after CheckAndRepairAsync's gates, on the UI thread: the launch checks, then one play
        /// operation with the coordinator, followed until the game runs.
        /// </summary>
        private async Task LaunchThroughCoordinatorAsync()
        {
            string label = StringTable.CachedText2591();
            StartLaunchTimeline(Stopwatch.StartNew());
            coordinatorGameRunning = false;
            (Application.Current as App)?.UpdateCheatCheckInterval(false);
            ReturnToGameButton.IsEnabled = false;
            // The profile repair touches only files and marshals its own UI; the other checks
            // show dialogs and stay on this thread. A failed check has shown its own message.
            if (!await RunSecurityCheckAsync()
                || !await Task.Run(new Func<bool>(RunIntegrityCheck)) || !RunLaunchChecks() || !ShowAntiCheatConsentIfNeeded())
            {
                OnLaunchFailed(label, false);
                return;
            }

            // Each play opens a fresh session; the one kept from the last play is retired first.
            LocalUiSession previous = Interlocked.Exchange(ref coordinatorUi, null);
            if (previous != null)
            {
                try
                {
                    await previous.RetireAsync();
                }
                catch (LaunchException)
                {
                    coordinatorCloseFailed = true;
                    ShowErrorMessage(StringTable.aml());
                    OnLaunchFailed(label, false);
                    return;
                }
            }

            try
            {
                LocalUiSession session = await LocalUiSession.OpenAsync(launcherLifetime.Token);
                Volatile.Write(ref coordinatorUi, session);
                // The launcher has no memory or window setting: BuildMemorySettings chooses the
                // heap, and the game keeps its default window.
                int memoryMiB = BuildMemorySettings(null, null).MaximumHeap;
                OperationStatus status = await session.BeginPlayAsync(username, new PlayPreferences(memoryMiB, 854, 480, false), launcherLifetime.Token);
                while (status.Error == UiErrorCode.None)
                {
                    SetProgress(status.Progress, string.Format(StringTable.CoordinatorProgressFormat(), status.Progress));
                    if (status.State == UiOperationState.Running || status.State == UiOperationState.Retiring || status.State == UiOperationState.Retired)
                        break;
                    if (status.State == UiOperationState.AwaitingChallenge)
                    {
                        string answer = null;
                        // The captcha closes when the challenge's display time runs out.
                        using (CancellationTokenSource shown = CancellationTokenSource.CreateLinkedTokenSource(launcherLifetime.Token, status.ChallengeCancellation))
                        {
                            try
                            {
                                answer = await FetchChallengeTokenAsync(shown.Token);
                            }
                            catch (OperationCanceledException) when (!launcherLifetime.IsCancellationRequested)
                            {
                            }
                        }
                        if (string.IsNullOrEmpty(answer))
                        {
                            AppendLauncherLog("Coordinator challenge not answered");
                            ShowErrorMessage(OperationStatus.GetErrorText(status.ChallengeCancellation.IsCancellationRequested ? UiErrorCode.ChallengeExpired : UiErrorCode.Cancelled));
                            OnLaunchFailed(label, false);
                            return;
                        }
                        status = await session.RespondToChallengeAsync(status.ChallengeId, answer, launcherLifetime.Token);
                        continue;
                    }
                    await Task.Delay(500, launcherLifetime.Token);
                    status = await session.PollStatusAsync(launcherLifetime.Token);
                }

                if (status.State != UiOperationState.Running || status.Error != UiErrorCode.None)
                {
                    AppendLauncherLog("Coordinator play ended: " + status.State.ToString() + " " + status.Error.ToString());
                    ShowErrorMessage(status.Message);
                    OnLaunchFailed(label, false);
                    return;
                }

                coordinatorGameRunning = true;
                (Application.Current as App)?.UpdateCheatCheckInterval(true);
                ReturnToGameButton.IsEnabled = true;
                await MonitorGameWindowAsync();
                OnLaunchSucceeded(label, true);
                _ = FollowCoordinatorGameAsync(session, status);
            }
            catch (LaunchException ex)
            {
                AppendLauncherLog("Coordinator play failed: " + ex.Code.ToString());
                if (isClosing)
                    return;
                ShowErrorMessage(ex.Message);
                OnLaunchFailed(label, false);
                // OpenAsync and a failed request record the service's state; a broken service is
                // offered a repair.
                CoordinatorStatus facts = CoordinatorStatus.LastFailure;
                if (ex.Code == UiErrorCode.CoordinatorUnavailable && facts != null && facts.NeedsRepair)
                    await OfferRepairAsync(facts);
            }
        }

        /// <summary>
        /// Reads the state until the game leaves Running, then gives the launcher back. A close
        /// ends this quietly, and a newer play's session is left to that play.
        /// </summary>
        private async Task FollowCoordinatorGameAsync(LocalUiSession session, OperationStatus status)
        {
            try
            {
                while (!isClosing && status.State == UiOperationState.Running && status.Error == UiErrorCode.None
                    && ReferenceEquals(Volatile.Read(ref coordinatorUi), session))
                {
                    await Task.Delay(500, launcherLifetime.Token);
                    status = await session.PollStatusAsync(launcherLifetime.Token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (LaunchException ex)
            {
                AppendLauncherLog("Coordinator game lost: " + ex.Code.ToString());
            }
            if (isClosing || launcherLifetime.IsCancellationRequested || !ReferenceEquals(Volatile.Read(ref coordinatorUi), session))
                return;
            coordinatorGameRunning = false;
            (Application.Current as App)?.UpdateCheatCheckInterval(false);
            ReturnToGameButton.IsEnabled = false;
            lastSessionEndUtc = DateTime.UtcNow;
            Show();
            Activate();
        }

        private void OnLaunchSucceeded(string label, bool showFailureMessage)
        {
            AppendLauncherLog(label + " launch succeeded");
            isLaunching = false;
            LaunchProgressPanel.Visibility = Visibility.Collapsed;
            PlayButton.IsEnabled = !coordinatorCloseFailed;
        }

        /// <summary>
        /// The progress panel is left as it is, since it may carry the reason of the failure.
        /// </summary>
        private void OnLaunchFailed(string label, bool showFailureMessage)
        {
            AppendLauncherLog(label + " launch failed");
            isLaunching = false;
            LogLaunchTimeline();
            if (showFailureMessage)
                ShowErrorMessage(GameEndedBeforeWindow);
            PlayButton.IsEnabled = !coordinatorCloseFailed;
        }

        private void OnReturnToGameClickAsync(object sender, RoutedEventArgs e)
        {
            ReturnToGame();
        }
    }
}
