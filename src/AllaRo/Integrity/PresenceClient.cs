/*
 * Keeps a presence activity published to a local Discord client over its named-pipe IPC channel.
 * StartActivity records the text and a start time and launches one background loop. That loop
 * connects by trying pipes discord-ipc-0 through discord-ipc-9 and sending a handshake, then
 * republishes the activity every 15 seconds; after a connection failure it drops the pipe and
 * retries 10 seconds later. UpdateActivity pushes new text at once if a pipe is open. Pipe access
 * goes through pipeLock, so the loop and callers never write frames at the same time, and Dispose
 * publishes a null activity before stopping the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Integrity
{
    /// <summary>
    /// Minimal local Discord RPC client. Implements the handshake and SET_ACTIVITY command
    /// without external dependencies.
    /// </summary>
    internal sealed class PresenceClient : IDisposable
    {
        /// <summary>
        /// Opcodes written into the first four bytes of each frame header: 0 for the handshake sent
        /// right after connecting, 1 for command frames.
        /// </summary>
        private const int OpHandshake = 0;
        private const int OpFrame = 1;
        private readonly string applicationId;
        private readonly Action<string> log;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly object pipeLock = new object();
        /// <summary>
        /// Non-null while the loop is meant to run; StartActivity uses it to avoid launching a
        /// second loop, and Dispose sets it back to null.
        /// </summary>
        private CancellationTokenSource cancellation;
        private Task worker;
        private NamedPipeClientStream pipe;
        private string details;
        private string state;
        private long startTimestamp;
        /// <summary>
        /// Makes the unavailable message appear once per outage: it is set on the first failure and
        /// cleared after a pass that connects.
        /// </summary>
        private bool loggedUnavailable;

        internal PresenceClient(string applicationId, Action<string> log)
        {
            // A null id becomes empty, so IsConfigured returns false rather than anything
            // throwing.
            this.applicationId = (applicationId ?? string.Empty).Trim();
            this.log = log;
        }

        internal bool IsConfigured => IsValidApplicationId(applicationId);

        internal void StartActivity(string details, string state)
        {
            if (!IsConfigured)
            {
                log?.Invoke(Strings.DiscordNotConfigured);
                return;
            }

            this.details = string.IsNullOrWhiteSpace(details) ? Strings.DiscordDefaultDetails : details.Trim();
            this.state = string.IsNullOrWhiteSpace(state) ? Strings.DiscordDefaultState : state.Trim();
            // The start time resets on every call, even when the loop is already running, so a
            // repeated StartActivity restarts the elapsed timer.
            startTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A second call only changes the fields; the running loop publishes them on its next
            // pass.
            if (cancellation != null)
            {
                return;
            }

            cancellation = new CancellationTokenSource();
            worker = Task.Run(() => RunAsync(cancellation.Token));
        }

        internal void UpdateActivity(string details, string state)
        {
            // Blank arguments keep the previous values, so one field can be changed on its own.
            this.details = string.IsNullOrWhiteSpace(details) ? this.details : details.Trim();
            this.state = string.IsNullOrWhiteSpace(state) ? this.state : state.Trim();
            // Sends only if a pipe is open now; otherwise the loop publishes the new text after it
            // next connects.
            SendActivity(false);
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    EnsureConnected();
                    SendActivity(false);
                    // SendActivity catches its own errors, so this runs whenever EnsureConnected
                    // succeeds; a failed send leaves the pipe closed, and the next pass
                    // reconnects.
                    loggedUnavailable = false;
                    await Task.Delay(TimeSpan.FromSeconds(15), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    DisconnectSafe();
                    if (!loggedUnavailable)
                    {
                        loggedUnavailable = true;
                        log?.Invoke(Strings.DiscordUnavailable + ex.Message);
                    }

                    try { await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        private void EnsureConnected()
        {
            lock (pipeLock)
            {
                // Dispose clears the cancellation before it disconnects, so a worker that gets
                // here afterwards stops instead of connecting again.
                if (cancellation == null)
                {
                    throw new OperationCanceledException();
                }

                if (pipe != null && pipe.IsConnected)
                {
                    return;
                }

                DisconnectSafe();
                Exception last = null;
                // Example: if only discord-ipc-1 exists, index 0 times out after 500 ms, then
                // index 1 connects, handshakes and returns.
                for (int index = 0; index < 10; index++)
                {
                    NamedPipeClientStream client = null;
                    try
                    {
                        client = new NamedPipeClientStream(
                            ".",
                            "discord-ipc-" + index.ToString(),
                            PipeDirection.InOut,
                            PipeOptions.Asynchronous);
                        client.Connect(500);
                        // Assigned before the handshake because WriteFrameUnsafe writes to this
                        // field.
                        pipe = client;
                        WriteFrameUnsafe(OpHandshake, new Dictionary<string, object>
                        {
                            { "v", 1 },
                            { "client_id", applicationId }
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        // A client that failed to connect or to handshake is closed before the
                        // next index is tried.
                        client?.Dispose();
                        pipe = null;
                    }
                }

                throw last ?? new IOException("Discord IPC pipe was not found.");
            }
        }

        private void SendActivity(bool clear)
        {
            lock (pipeLock)
            {
                // Without a connection nothing is sent or logged, and the caller gets no sign of
                // it.
                if (pipe == null || !pipe.IsConnected)
                {
                    return;
                }

                try
                {
                    object activity = null;
                    // With clear set, the activity stays null, which asks Discord to remove the
                    // shown presence.
                    if (!clear)
                    {
                        activity = new Dictionary<string, object>
                        {
                            { "details", details },
                            { "state", state },
                            { "timestamps", new Dictionary<string, object> { { "start", startTimestamp } } }
                        };
                    }

                    WriteFrameUnsafe(OpFrame, new Dictionary<string, object>
                    {
                        { "cmd", "SET_ACTIVITY" },
                        { "args", new Dictionary<string, object> { { "pid", System.Diagnostics.Process.GetCurrentProcess().Id }, { "activity", activity } } },
                        { "nonce", Guid.NewGuid().ToString("N") }
                    });
                }
                catch (Exception ex)
                {
                    log?.Invoke(Strings.DiscordSetFailed + ex.Message);
                    DisconnectSafe();
                }
            }
        }

        /// <summary>
        /// The caller must hold pipeLock and have a non-null pipe; serialization and write
        /// exceptions pass up to the caller.
        /// </summary>
        private void WriteFrameUnsafe(int operation, object payload)
        {
            string json = serializer.Serialize(payload);
            // The length counts UTF-8 bytes rather than characters, so non-ASCII text in details
            // or state is sized correctly.
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] header = new byte[8];
            // The header holds two 32-bit integers in the machine's byte order: the opcode, then
            // the body length. Example: a 40-byte body under opcode 1 gives the values 1 and 40.
            Buffer.BlockCopy(BitConverter.GetBytes(operation), 0, header, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, header, 4, 4);
            pipe.Write(header, 0, header.Length);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
        }

        private void DisconnectSafe()
        {
            // Monitor locks are reentrant, so EnsureConnected and SendActivity can call this while
            // already holding pipeLock without blocking.
            lock (pipeLock)
            {
                // Errors from Dispose are ignored so that a broken pipe is still cleared to null.
                try { if (pipe != null) pipe.Dispose(); }
                catch { }
                pipe = null;
            }
        }

        private static bool IsValidApplicationId(string value)
        {
            // Accepts only 16 to 24 ASCII digits; a 10-digit id or any letter fails.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 16 || value.Length > 24)
            {
                return false;
            }

            foreach (char character in value)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }

            return true;
        }

        public void Dispose()
        {
            // The clear is sent before cancelling and disconnecting, because it needs the pipe to
            // still be open. The worker is cancelled but not awaited; it no longer reconnects.
            try { SendActivity(true); } catch { }
            try { if (cancellation != null) { cancellation.Cancel(); cancellation.Dispose(); cancellation = null; } } catch { }
            DisconnectSafe();
        }
    }
}
