/*
 * Builds launcher failure reports and posts them to the coordinator. SendReport is the entry
 * point. It counts the call against a per-process cap and gathers fields through BuildFormFields:
 * version, Windows version from RtlGetVersion, a category identifier, sanitized detail, the
 * account handle from LoadClaimedUser, and a random nonce. It then posts them on a thread-pool
 * task through SendAsync, to a path under GetApiBaseUrl. The claimed handle and the note are
 * static fields that any thread may write, so they are accessed through Volatile or Interlocked.
 * Post failures are swallowed and surface only through the log callback.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;

namespace Integrity {
    // Launcher failure reports to the coordinator: version, a sanitized category
    // and detail, the account handle if one is known, and a random nonce.
    internal static class ReportClient {
        /// <summary>
        /// Caps the whole detail field. The OS prefix is sanitized together with the detail, so a
        /// long detail is cut from its end and the OS part survives.
        /// </summary>
        internal const int MaximumDetail = 900;
        /// <summary>
        /// When non-null, this replaces the assembly version in BuildFormFields. It is volatile so
        /// the next report on any thread sees a new value.
        /// </summary>
        internal static volatile string VersionOverride;
        private static string claimedUser;
        private static string note;
        /// <summary>
        /// Counts SendReport calls, including ones that fail. It is never reset, so the cap covers
        /// the whole process lifetime.
        /// </summary>
        private static int sent;
        private const int MaximumReports = 12;

        // A handle claimed by the UI takes precedence over the saved account file.
        internal static void SetClaimedUser(string userName) {
            Volatile.Write(ref claimedUser, userName);
        }

        [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref OsVersionInfo info);
        /// <summary>
        /// A later call replaces the earlier note. Only TakeNote reads it.
        /// </summary>
        internal static void SetNote(string text) { Volatile.Write(ref note, SanitizeText(text, 300)); }
        // One-shot read: the note is cleared once taken.
        internal static string TakeNote() { return Interlocked.Exchange(ref note, null) ?? string.Empty; }
        /// <summary>
        /// Lowercases the category, turns every character outside a-z and 0-9 into an underscore,
        /// and stops at 48 characters. For example, "Launch Failed!" becomes "launch_failed_". Null
        /// or empty input returns StringTable.Xz() instead of an empty string.
        /// </summary>
        internal static string ToIdentifier(string category) {
            var builder = new System.Text.StringBuilder(48);
            string source = (category ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < source.Length; i++) {
                char c = source[i];
                if (builder.Length >= 48) break;
                builder.Append(((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) ? c : '_');
            }
            return builder.Length == 0 ? StringTable.Xz() : builder.ToString();
        }

        /// <summary>
        /// Takes the text after user-name replacement and folds Turkish letters through Ascii. It
        /// keeps whitelisted ASCII, writes an underscore for anything else, collapses whitespace
        /// runs to one space, and trims the result. For example, "  a\r\n b/c" becomes "a b_c": the
        /// leading spaces add nothing, \r adds one space, \n and the following space are skipped,
        /// and '/' becomes '_'.
        /// </summary>
        internal static string SanitizeText(string value, int maximumLength) {
            string safe = value ?? string.Empty;
            // Exception strings often contain this machine's absolute paths,
            // including the Windows profile folder, which carries the user name.
            // Replace that token before the character whitelist runs.
            try {
                string user = Environment.UserName;
                if (!string.IsNullOrEmpty(user) && user.Length >= 3) {
                    int at;
                    // The case-insensitive search restarts from the beginning after each
                    // replacement, so every occurrence is replaced.
                    while ((at = safe.IndexOf(user, StringComparison.OrdinalIgnoreCase)) >= 0) {
                        safe = safe.Substring(0, at) + StringTable.xA() + safe.Substring(at + user.Length);
                    }
                }
            } catch { }
            var output = new System.Text.StringBuilder(Math.Min(safe.Length, maximumLength));
            bool lastSpace = false;
            foreach (char source in safe) {
                // The limit counts output characters. A trailing space can take the last slot and
                // is then removed by Trim, so the result may be shorter than maximumLength.
                if (output.Length >= maximumLength) break;
                char c = Ascii(source);
                bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '.' || c == ',' || c == ':' || c == '=' || c == '+' || c == '-' || c == '(' || c == ')' || c == '#';
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') {
                    // A space is written only after some visible character, and only once per
                    // whitespace run.
                    if (!lastSpace && output.Length > 0) output.Append(' ');
                    lastSpace = true;
                } else {
                    output.Append(allowed ? c : '_');
                    lastSpace = false;
                }
            }
            return output.ToString().Trim();
        }

        // Fold the Turkish letters to ASCII first, so the whitelist keeps the
        // surrounding words readable instead of turning them into underscores.
        private static char Ascii(char c) {
            switch (c) {
                case 'ç': return 'c'; case 'Ç': return 'C';
                case 'ğ': return 'g'; case 'Ğ': return 'G';
                case 'ı': return 'i'; case 'İ': return 'I';
                case 'ö': return 'o'; case 'Ö': return 'O';
                case 'ş': return 's'; case 'Ş': return 'S';
                case 'ü': return 'u'; case 'Ü': return 'U';
                default: return c;
            }
        }

        // The account handle: the claimed one, else the first entry of the saved
        // account file. Empty unless it is a short lowercase identifier.
        internal static string LoadClaimedUser() {
            // A non-blank claimed handle skips the file entirely.
            string name = Volatile.Read(ref claimedUser);
            if (string.IsNullOrWhiteSpace(name)) {
                try {
                    string file = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        StringTable.QH(), StringTable.xa());
                    var info = new System.IO.FileInfo(file);
                    // Files over 8192 bytes are ignored without being read.
                    if (info.Exists && info.Length <= 8192) {
                        foreach (string line in System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8)) {
                            string item = (line ?? string.Empty).Trim();
                            // Takes the text between the first and second '|'. So "x|alice|y"
                            // gives "alice", and a line without '|' is used whole.
                            int separator = item.IndexOf('|');
                            if (separator >= 0) item = item.Substring(separator + 1);
                            separator = item.IndexOf('|');
                            if (separator >= 0) item = item.Substring(0, separator);
                            // The first non-empty entry wins even if it later fails validation. In
                            // that case the result is empty, and later lines are not tried.
                            if (item.Length != 0) { name = item; break; }
                        }
                    }
                } catch { }
            }
            name = (name ?? string.Empty).Trim().ToLowerInvariant();
            // Valid handles are 1 to 16 characters from a-z, 0-9 and underscore, after
            // lowercasing. Anything else makes the field empty rather than omitting it.
            if (name.Length == 0 || name.Length > 16) return string.Empty;
            foreach (char c in name) {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return string.Empty;
            }
            return name;
        }
        internal static string GetOsVersion() {
            try {
                OsVersionInfo info = new OsVersionInfo();
                // Size must hold the marshaled struct size before the call. A zero return is
                // success.
                info.Size = Marshal.SizeOf(typeof(OsVersionInfo));
                if (RtlGetVersion(ref info) == 0) {
                    // Joins major, minor and build with StringTable separators and appends the
                    // Product byte. A nonzero status or an exception falls through to
                    // StringTable.CachedText49().
                    return info.Major + StringTable.CachedText152() + info.Minor + StringTable.CachedText152() + info.Build + StringTable.nF() + info.Product;
                }
            } catch {
                // Reporting must always have a field; failures must not fail telemetry.
            }
            return StringTable.CachedText49();
        }
        internal static IDictionary<string, string> BuildFormFields(string category, string detail) {
            string version;
            // Any exception while reading the assembly version yields StringTable.vO().
            try { version = VersionOverride ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4); } catch { version = StringTable.vO(); }
            string os = GetOsVersion();
            byte[] nonce = new byte[16];
            // Sixteen bytes come from a cryptographic generator. Each byte is formatted with
            // StringTable.fd() and appended in order.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            var nonceText = new System.Text.StringBuilder(32);
            foreach (byte value in nonce) nonceText.Append(value.ToString(StringTable.fd()));
            return new Dictionary<string, string> {
                {StringTable.Ev(), version},
                {StringTable.xB(), ToIdentifier(category)},
                {StringTable.Nm(), SanitizeText(StringTable.xb() + os + StringTable.CachedText84() + (detail ?? string.Empty), MaximumDetail)},
                {StringTable.xC(), LoadClaimedUser()},
                {StringTable.WQ(), nonceText.ToString()}
            };
        }

        // With the feature gate on, the environment can override the base URL;
        // otherwise the stored default is decoded.
        private static readonly byte[] EncodedApiBaseUrl = new byte[]{50,13,236,199,165,207,59,65,225,205,190,132,106,11,175,210,165,188,139,111,18,187,130,178,192,115,85,232,152,172,198,106,20,250,252,204,188,154,111,91,247,220,191,222,125,31,243,133,166,147,113,55,81};
        /// <summary>
        /// Both the override and the decoded default end up ending in StringTable.CachedText158(),
        /// which is appended if it is missing. The environment variable is read only when
        /// FeatureGate.Enabled is true, and a blank value is ignored.
        /// </summary>
        internal static string GetApiBaseUrl() {
            string overridden = FeatureGate.Enabled ? Environment.GetEnvironmentVariable(StringTable.xc()) : null;
            if (!string.IsNullOrWhiteSpace(overridden)) return overridden.Trim().EndsWith(StringTable.CachedText158(), StringComparison.Ordinal) ? overridden.Trim() : overridden.Trim() + StringTable.CachedText158();
            var bytes = new byte[EncodedApiBaseUrl.Length];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(EncodedApiBaseUrl[i] ^ unchecked(90 + i * 31 % 197));
            string value = System.Text.Encoding.UTF8.GetString(bytes);
            return value.EndsWith(StringTable.CachedText158(), StringComparison.Ordinal) ? value : value + StringTable.CachedText158();
        }
        /// <summary>
        /// Creates a new handler and client for every post. When FeatureGate.Enabled is true,
        /// redirects are not followed; otherwise the handler comes from MuzCarry.CreateHandler with
        /// decompression off. The client timeout is infinite, so the token source is the only time
        /// limit. It returns true only for status 200; other statuses, cancellation and exceptions
        /// give false.
        /// </summary>
        private static async Task<bool> SendAsync(IDictionary<string, string> fields, int timeoutMilliseconds) {
            try {
                string endpoint = GetApiBaseUrl();
                using (var handler = FeatureGate.Enabled
                           ? new HttpClientHandler { AllowAutoRedirect = false }
                           : MuzCarry.CreateHandler(endpoint, System.Net.DecompressionMethods.None))
                using (var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
                    using (var timeout = new CancellationTokenSource(timeoutMilliseconds))
                    using (var content = new FormUrlEncodedContent(fields)) {
                        // StringTable.YF() is appended directly to the base URL, which
                        // GetApiBaseUrl guarantees ends with its suffix.
                        using (var response = await client.PostAsync(endpoint + StringTable.YF(), content, timeout.Token).ConfigureAwait(false)) {
                            return response.StatusCode == System.Net.HttpStatusCode.OK;
                        }
                    }
                }
            } catch { return false; }
        }
        internal static void SendReport(string category, string detail, Action<string> log, int waitMilliseconds) {
            try {
                // The increment happens before the check, so the thirteenth and later calls return
                // without building fields or posting.
                if (Interlocked.Increment(ref sent) > MaximumReports) return;
                IDictionary<string, string> fields = BuildFormFields(category, detail);
                // Fields are built on the caller's thread, including the account-file read. The
                // post runs on the thread pool with a fixed 3500 ms limit, independent of
                // waitMilliseconds.
                Task<bool> work = Task.Run(() => SendAsync(fields, 3500));
                string name = fields[StringTable.xB()];
                // The outcome of each post is logged rather than dropped silently.
                work.ContinueWith(done => {
                    // Success is logged only if the task ran to completion and returned true;
                    // anything else logs StringTable.Nu(). Exceptions thrown by the log callback
                    // are swallowed.
                    try { log?.Invoke(StringTable.aJt() + name + StringTable.aJU() + (done.Status == TaskStatus.RanToCompletion && done.Result ? StringTable.NV() : StringTable.Nu())); } catch { }
                }, TaskScheduler.Default);
                // Optionally wait, bounded, for the post to finish.
                if (waitMilliseconds > 0) work.Wait(waitMilliseconds);
            } catch { }
        }
        /// <summary>
        /// The sequential Unicode layout gives the inline 128-character service-pack buffer and the
        /// trailing fields of the extended version structure that RtlGetVersion fills. Size tells
        /// the call which form is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo {
            internal int Size;
            internal int Major, Minor, Build, Platform;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string ServicePack;
            internal ushort ServicePackMajor, ServicePackMinor, Suite;
            internal byte Product, Reserved;
        }
    }
}
