/*
 * Hosts a WebView2 page in a window and waits for that page to post a token string back, returning
 * null on close, timeout, cancellation or failure. ShowForTokenAsync shows the window, links the
 * caller's token with a timeout, and starts InitializeWebViewAsync, which creates a WebView2
 * environment in a per-user folder and navigates to the page. A valid web message, the close
 * button, OnClosed, cancellation and an initialization error all call TrySetResult on one
 * TaskCompletionSource, so the first of them wins. The finally block then cancels, closes the
 * window if it is still open, and awaits the navigation task.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AllaRo
{
    public partial class TurnstileDialog : Window
    {
        private const string CaptchaPage = "https://launcher-gate.example/captcha/index.html";
        /// <summary>
        /// RunContinuationsAsynchronously stops the rest of ShowForTokenAsync from running inline
        /// inside whichever handler calls TrySetResult, such as OnClosed.
        /// </summary>
        private readonly TaskCompletionSource<string> completion = new TaskCompletionSource<string>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set only when initialization throws while the window is open and the wait is not
        /// cancelled, since a failure and a user close both return null.
        /// </summary>
        internal bool InitializationFailed { get; private set; }
        /// <summary>
        /// closed is set in OnClosed and checked after each await and in handlers. initialized
        /// makes LoadingText hide only once.
        /// </summary>
        private bool initialized, closed;
        public static bool IsRuntimeAvailable()
        {
            try { return !System.String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); }
            catch { return false; }
        }
        public TurnstileDialog()
        {
            this.InitializeComponent();
        }

        public Task<string> ShowForTokenAsync(Window owner, string url, System.TimeSpan timeout)
        {
            return ShowForTokenAsync(owner, url, timeout, CancellationToken.None);
        }
        public async Task<string> ShowForTokenAsync(Window owner, string url, System.TimeSpan timeout, CancellationToken cancellation)
        {
            // Only the one fixed page and a timeout in (0, 2 minutes] are accepted: 30 seconds
            // passes, while zero or 3 minutes throws.
            if (url != CaptchaPage || timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2)) throw new System.ArgumentException("Técnica inválida.");
            cancellation.ThrowIfCancellationRequested();
            this.Owner = owner;
            this.Show();
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            using (linked)
            {
                linked.CancelAfter(timeout);
                using (linked.Token.Register(this.OnCancellationRequested))
                {
                    Task navigation = this.InitializeWebViewAsync(url, linked.Token);
                    try
                    {
                        string value = await this.completion.Task;
                        // A token that arrives just as the timeout or the caller's cancellation
                        // fires is dropped and null is returned.
                        return linked.IsCancellationRequested ? null : value;
                    }
                    finally
                    {
                        // The registration is still alive here, so this also runs
                        // OnCancellationRequested. Its TrySetResult is then a no-op, and its
                        // queued CloseIfOpen finds the window already closed.
                        linked.Cancel();
                        if (!this.closed) this.Close();
                        // Awaited so initialization ends before the token source is disposed. Its
                        // exceptions are caught inside, so this await does not throw.
                        await navigation;
                    }
                }
            }
        }
        private async Task InitializeWebViewAsync(string url, CancellationToken cancellation)
        {
            try
            {
                // Rechecked after each await, because the window may close or the timeout pass in
                // the meantime.
                if (this.closed || cancellation.IsCancellationRequested) return;
                string environmentDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GarleRen Launcher", "GarleRenWebView2");
                System.IO.Directory.CreateDirectory(environmentDirectory);
                // ConfigureAwait(true) resumes on the UI thread, which the WebView calls that
                // follow require.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, environmentDirectory, null).ConfigureAwait(true);
                if (this.closed || cancellation.IsCancellationRequested) return;
                await this.WebView.EnsureCoreWebView2Async(environment);
                if (this.closed || cancellation.IsCancellationRequested) return;
                this.WebView.CoreWebView2.WebMessageReceived += this.OnWebMessageReceived;
                this.WebView.CoreWebView2.NavigationCompleted += this.OnNavigationCompleted;
                this.WebView.CoreWebView2.Navigate(url);
            }
            catch (System.Exception)
            {
                if (!this.closed && !cancellation.IsCancellationRequested) this.InitializationFailed = true;
                // Ends the wait at once instead of leaving it to the timeout.
                this.completion.TrySetResult(null);
            }
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string value = e.TryGetWebMessageAsString();
                // Accepts only messages from the exact page URL with 10 to 4096 characters, so a
                // 9-character message is ignored and the wait goes on. A non-string message throws
                // in TryGetWebMessageAsString and is ignored by the catch.
                if (!this.closed && e.Source == CaptchaPage && !(string.IsNullOrEmpty(value)) && value.Length >= 10 && value.Length <= 4096) this.completion.TrySetResult(value);
            }
            catch
            {
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.completion.TrySetResult(null);
            this.Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            this.closed = true;
            this.completion.TrySetResult(null);
            try
            {
                // Disposed here so the browser control does not outlive the window.
                this.WebView?.Dispose();
            }
            catch
            {
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Runs on whichever thread cancels the token, such as a timer thread when the timeout
        /// fires, so closing is queued on the UI thread through the Dispatcher.
        /// </summary>
        private void OnCancellationRequested()
        {
            this.completion.TrySetResult(null);
            try
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.CloseIfOpen), System.Array.Empty<object>());
            }
            catch
            {
            }
        }

        private void CloseIfOpen()
        {
            if (!this.closed)
            {
                this.Close();
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!this.initialized)
            {
                this.initialized = true;
                // NavigationCompleted also fires on a failed load, so the loading text is hidden
                // either way.
                this.LoadingText.Visibility = Visibility.Collapsed;
            }
        }
    }
}
