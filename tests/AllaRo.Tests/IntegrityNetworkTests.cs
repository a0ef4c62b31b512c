using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Integrity;
using Xunit;

namespace AllaRo.Tests {
    // One class, so the tests that turn the feature gate on and set address overrides run in turn.
    public class IntegrityNetworkTests {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which is then released for the caller. Nothing
        /// holds it in between.
        /// </summary>
        private static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A local HTTP server answering each request with 200 and the given body.
        private static HttpListener Serve(out string baseUrl, Func<HttpListenerContext, string> respond) {
            // HttpListener prefixes must end with a slash.
            baseUrl = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    // GetContext throws once the listener is disposed, which ends the loop.
                    try { context = listener.GetContext(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes(respond(context) ?? string.Empty);
                    context.Response.StatusCode = 200;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// Reads a 7-bit variable-length integer, low group first, with the high bit meaning
        /// another byte follows. For example, 0xAC 0x02 gives 44 + 2·128 = 300. More than five
        /// bytes is refused.
        /// </summary>
        private static int ReadVarInt(Stream stream) {
            int result = 0;
            for (int shift = 0; shift < 35; shift += 7) {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                result |= (b & 0x7f) << shift;
                if ((b & 0x80) == 0) return result;
            }
            throw new InvalidDataException();
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so the read loops. Zero means the peer
        /// closed early.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count) {
            byte[] data = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
                if ((read = stream.Read(data, offset, count - offset)) <= 0) throw new EndOfStreamException();
            return data;
        }

        [Fact]
        public async Task ServerProbeSendsStatusHandshakeAndRefusesTruncatedReply() {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            try {
                Task<string> peer = Task.Run(() => {
                    using (TcpClient client = server.AcceptTcpClient()) {
                        // The receive timeout keeps a probe that never sends from hanging the
                        // test.
                        client.ReceiveTimeout = 5000;
                        var stream = client.GetStream();
                        // The handshake arrives as one length-prefixed packet and is parsed from
                        // its own buffer.
                        var body = new MemoryStream(ReadExactly(stream, ReadVarInt(stream)));
                        string seen = ReadVarInt(body) + "," + ReadVarInt(body) + "," + Encoding.UTF8.GetString(ReadExactly(body, ReadVarInt(body)));
                        // The port field is two bytes, high byte first.
                        byte[] portBytes = ReadExactly(body, 2);
                        seen += "," + (portBytes[0] << 8 | portBytes[1]) + "," + ReadVarInt(body) + "," + stream.ReadByte() + stream.ReadByte();
                        // Status response that promises 100 bytes of JSON, then ends.
                        byte[] reply = { 10, 0, 100, (byte)'{', (byte)'}' };
                        stream.Write(reply, 0, reply.Length);
                        return seen;
                    }
                });
                int? count = await Integrity.ServerProbe.ProbeAsync("127.0.0.1", port);
                // Packet id 0, protocol 47, host, port, next state 1, then the status request 1,0.
                Assert.Equal("0,47,127.0.0.1," + port + ",1,10", await peer);
                // A reply shorter than its declared length gives null, never a partial player
                // count.
                Assert.Null(count);
            } finally { server.Stop(); }
        }

        [Fact]
        public void ReportClientPostsToTheOverrideAtMostTwelveTimes() {
            int received = 0;
            string firstBody = null, firstPath = null;
            string baseUrl;
            using (Serve(out baseUrl, context => {
                if (Interlocked.Increment(ref received) == 1) {
                    firstPath = context.Request.Url.AbsolutePath;
                    using (var reader = new StreamReader(context.Request.InputStream)) firstBody = reader.ReadToEnd();
                }
                return string.Empty;
            })) {
                FeatureGate.Enabled = true;
                Environment.SetEnvironmentVariable(StringTable.xc(), baseUrl);
                // The send counter is static, so it is reset here. Otherwise reports sent earlier
                // in the process would use up the limit.
                typeof(ReportClient).GetField("sent", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
                // Fourteen attempts against a limit of twelve: the last two must never reach the
                // server.
                for (int i = 0; i < 14; i++) ReportClient.SendReport("Update-Fail", "detail", null, 5000);
                // The count is checked right after the loop, so every accepted report has reached
                // the server by the time SendReport returns.
                Assert.Equal(12, Volatile.Read(ref received));
                Assert.Equal("/" + StringTable.CachedText158() + StringTable.YF(), firstPath);
                // The report kind is sent in lower case, with the hyphen turned into an
                // underscore.
                Assert.Contains(StringTable.xB() + "=update_fail", firstBody);
            }
        }

        /// <summary>
        /// A pipe frame is an 8-byte header, holding the operation and then the payload length as
        /// two Int32 values in machine byte order, followed by that many UTF-8 bytes. The header is
        /// read on a task so a missing frame fails after 5 s instead of hanging.
        /// </summary>
        private static string ReadFrame(Stream pipe, out int operation) {
            Task<byte[]> header = Task.Run(() => ReadExactly(pipe, 8));
            Assert.True(header.Wait(5000), "no frame");
            operation = BitConverter.ToInt32(header.Result, 0);
            return Encoding.UTF8.GetString(ReadExactly(pipe, BitConverter.ToInt32(header.Result, 4)));
        }

        [Fact]
        public async Task PresenceClientHandshakesThenSetsUpdatesAndClearsActivity() {
            // A single-instance server on the pipe name the client dials first.
            using (var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)) {
                Task connected = server.WaitForConnectionAsync();
                var client = new PresenceClient("123456789012345678", null);
                // Blank details are replaced by the default details text.
                client.StartActivity(" ", null);
                Assert.Same(connected, await Task.WhenAny(connected, Task.Delay(5000)));
                int operation;
                string frame = ReadFrame(server, out operation);
                // Operation 0 is the handshake carrying the client id, and operation 1 carries
                // commands.
                Assert.Equal(0, operation);
                Assert.Contains("\"client_id\":\"123456789012345678\"", frame);
                frame = ReadFrame(server, out operation);
                Assert.Equal(1, operation);
                Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", frame);
                Assert.Contains("\"details\":\"" + Strings.DiscordDefaultDetails + "\"", frame);
                // A blank state is likewise replaced by the default state.
                client.UpdateActivity("Playing", " ");
                frame = ReadFrame(server, out operation);
                Assert.Contains("\"details\":\"Playing\",\"state\":\"" + Strings.DiscordDefaultState + "\"", frame);
                // Dispose sends one last activity update with a null activity.
                client.Dispose();
                Assert.Contains("\"activity\":null", ReadFrame(server, out operation));
            }
        }

        [Fact]
        public async Task UpdateCheckerFetchesParsesAndRefusesManifests() {
            // A manifest holding only its schema field is fetched but then rejected.
            string path = null, served = "{\"" + StringTable.SchemaKey() + "\":\"" + StringTable.ManifestSchemaName() + "\"}";
            string baseUrl;
            using (Serve(out baseUrl, context => { path = context.Request.Url.PathAndQuery; return served; })) {
                FeatureGate.Enabled = true;
                // Points the update checker at the local server.
                Environment.SetEnvironmentVariable(AdminKey.SharedS("dVBEVF9CQVNF"), baseUrl);
                var log = new StringBuilder();
                Assert.False(await UpdateChecker.RunUpdateCheck(line => log.AppendLine(line)));
                Assert.StartsWith("/" + StringTable.CachedText158() + StringTable.ManifestRelativePath() + StringTable.CacheBustQuery(), path);
                Assert.Contains(StringTable.ManifestRejected(), log.ToString());
                // A body that is not JSON is logged as a fetch failure, not as a rejection.
                served = "not json";
                Assert.False(await UpdateChecker.RunUpdateCheck(line => log.AppendLine(line)));
                Assert.Contains(StringTable.ManifestFetchFailed(), log.ToString());
            }

            // The parsed fields are trimmed, a quoted "TRUE" is mandatory, and a signature that
            // does not verify refuses the manifest.
            MethodInfo parse = typeof(UpdateChecker).GetMethod("ParseManifest", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo verify = typeof(UpdateChecker).GetMethod("VerifySignature", BindingFlags.NonPublic | BindingFlags.Static);
            object manifest = parse.Invoke(null, new object[] { "{\"" + StringTable.LatestVersionKey() + "\":\" 2.1 \",\"" + StringTable.MandatoryKey() + "\":\"TRUE\",\"" + StringTable.SignatureKey() + "\":\"AAAA\"}" });
            Assert.Equal("2.1", manifest.GetType().GetProperty("LatestVersion").GetValue(manifest));
            Assert.Equal(true, manifest.GetType().GetProperty("Mandatory").GetValue(manifest));
            var refusal = new StringBuilder();
            // A 64-character key with a signature that does not verify must return false and log
            // the refusal, not throw.
            Assert.Equal(false, verify.Invoke(null, new object[] { manifest, new string('a', 64), new Action<string>(line => refusal.Append(line)) }));
            Assert.StartsWith(StringTable.SignatureCheckFailed(), refusal.ToString());
        }

        [Fact]
        public void ImageSignatureAcceptsOnlyPngAndJpegHeaders() {
            Assert.True(ImageSignature.IsPngOrJpeg(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
            Assert.True(ImageSignature.IsPngOrJpeg(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0, 0, 0 }));
            // The three JPEG marker bytes alone are refused, so a minimum length is enforced
            // before the markers are compared.
            Assert.False(ImageSignature.IsPngOrJpeg(new byte[] { 0xFF, 0xD8, 0xFF }));
            Assert.False(ImageSignature.IsPngOrJpeg(Encoding.ASCII.GetBytes("GIF89a..")));
        }
    }
}
