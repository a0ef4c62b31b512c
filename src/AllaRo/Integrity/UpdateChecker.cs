using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using App.Strings;

namespace Integrity
{
internal static class UpdateChecker {
  private const string ManifestSchema = "garleren.machine-setup-update.v1"; // Schema tag.
  internal const string PublicKeyXml = "<RSAKeyValue><Modulus>znN9lq7CgDXRl+uhUlchsVSkXdu/WmAeq6RA5aLQszFnqMkImfEd/3vTQTMbol4S1mVmtZX16Ihs8O4EzmP4k5n7FgE/ykQoHNFbyoQ4oGUDSVm+HGvR6pTRyOfWOvprOXW9EBxP3NBzgJTzqSaeTbYrF7YlECICqnWyX1aikd3GdE9cjbi+vzgmkrHup4WlVUP/vfEp8kKB+wZWhCHW7h119Rc7Z0n+bRtRqaOPLNM8fZytpRD5uADtHK5+UcnqvXGk4a2XQGEsd5gvSO9oY9tyZB1V8WyNuMhVClk+oyTXLyRHQWlWQ/SG0lsGvikxZ1pCYzk6Z2fqzwQBhf/YNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; // Embedded RSA public key; SHA256 is RSA-SHA256 with PKCS#1 v1.5.
  private const int RequestTimeoutSeconds = 10; // Manifest request timeout.
  /// <summary>
  /// This is 160 MiB, or 167,772,160 bytes. It applies to both the declared length and the bytes
  /// actually copied.
  /// </summary>
  private const long MaxInstallerBytes = 160L * 1024L * 1024L; // Reject impossible HTTP download sizes before an installer can exhaust drive space.
  private static string ManifestUrl => ClientPaths.BaseUrl + StringTable.ManifestRelativePath(); // Absolute manifest URL used by a live update check.
  private static readonly object UpdateCheckLock = new object(); // Serializes the start of update checks.
  private static Task<bool> activeUpdateCheck; // Prevents a second concurrent update check.
  internal const string RecoveryAdvice = "İşlem başarısız. Lütfen Denetim Masası > GarleRen Launcher kaldırın. Çalıştır > %appdata% > .garleren klasörünü silin ve PC'yi yeniden başlatın. Daha sonra sitemizdeki güncel GarleRen Launcher'ı indirip girebilirsiniz."; // Manual recovery instructions.
  private static string LoopGuardFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.LoopGuardFolderName()); } } // Folder holding the loop-guard flags.
  private static string UpdateAttemptFlagPath => Path.Combine(LoopGuardFolder, StringTable.UpdateAttemptFlagName()); // Records an attempted update to prevent a re-write/re-launch loop.
  private static string RedirectAttemptFlagPath => Path.Combine(LoopGuardFolder, StringTable.RedirectAttemptFlagName()); // Records an attempted exe-redirect to prevent a re-write/re-launch loop.
  internal sealed class LaunchTracker { // Exactly one elevated handoff can occur after staging succeeds.
    private enum LaunchState { BeforeStart, Requested, Observed, CancelledBeforeStart } // Records whether elevation was declined before the installer started.
    private LaunchState state; // Current handoff state.
    internal void MarkRequested() { if (state != LaunchState.BeforeStart) { throw new InvalidOperationException(StringTable.TrackerNotBeforeStart()); } state = LaunchState.Requested; }
    internal void MarkObserved() { if (state != LaunchState.Requested) { throw new InvalidOperationException(StringTable.TrackerNotRequestedObserve()); } state = LaunchState.Observed; }
    /// <summary>
    /// Only native error 1223 marks the launch as cancelled before start. Any other code leaves the
    /// state Requested, so IsPending stays true.
    /// </summary>
    internal void MarkCancelled(int errorCode) { if (state != LaunchState.Requested) { throw new InvalidOperationException(StringTable.TrackerNotRequestedCancel()); } if (errorCode == 1223) { state = LaunchState.CancelledBeforeStart; } }
    /// <summary>
    /// A non-mandatory failure blocks only after an elevated start was requested or observed. A
    /// cancelled or never-requested launch lets the launcher continue.
    /// </summary>
    internal bool IsPending(bool mandatory) { return mandatory || state == LaunchState.Requested || state == LaunchState.Observed; } // A failure blocks unless the installer never started.
  }
  /// <summary>Checks the signed manifest and, when an update applies, runs the verified installer.</summary>
  /// <param name="log">Optional progress log.</param>
  /// <returns>True when the launcher is closing for an installed update or a blocking failure; false otherwise.</returns>
  public static Task<bool> RunUpdateCheck(Action<string> log) {
    return RunUpdateCheckOnce(log, false);
  }
  public static Task<bool> RunUpdateCheckOnce(Action<string> log, bool repair) {
    lock (UpdateCheckLock) {
      // A check that is still running is returned to every caller, so a second caller's repair
      // flag is ignored until that check completes.
      if (activeUpdateCheck == null || activeUpdateCheck.IsCompleted) { activeUpdateCheck = RunUpdateCheckCoreAsync(log, repair); }
      return activeUpdateCheck;
    }
  }
  private static async Task<bool> RunUpdateCheckCoreAsync(Action<string> log, bool repair) {
    // The core method runs synchronously up to its first await. Yielding here lets the lock above
    // be released before any manifest or file work starts.
    await Task.Yield(); // Keeps the caller independent of the signature check and download work.
    bool blocking = false; LaunchTracker tracker = new LaunchTracker();
    try {
      if (IsLegacyHost()) { log?.Invoke(StringTable.LegacyHostSkipped()); return false; }
      Version installedVersion = GetInstalledVersion(); // Installed launcher version used to decide whether an update applies.
      var manifest = await UpdateChecker.FetchManifestAsync(log).ConfigureAwait(false); // Manifest as served; validated below.
      if (manifest == null) { return false; }
      string sha256; Version targetVersion; // Pinned installer SHA-256 and parsed target version.
      if (!UpdateChecker.TryValidateManifest(manifest, log, out sha256, out targetVersion)) { log?.Invoke(StringTable.ManifestRejected()); return false; }
      int comparison = UpdateChecker.CompareVersions(installedVersion, targetVersion); // Is the running launcher older than the manifest?
      if (comparison >= 0 && (!repair || comparison != 0)) { UpdateChecker.ClearLoopGuards(); return false; }
      if (repair && comparison == 0) { log?.Invoke(StringTable.RepairReinstallPrefix() + targetVersion?.ToString() + StringTable.RepairReinstallSuffix()); } // Repair reinstalls the same version.
      bool mandatory = !repair && (manifest.Mandatory || UpdateChecker.IsBelowMinimum(installedVersion, manifest.MinSupportedVersion)); // Mandatory unless this is manual repair.
      // This is set before any download so that the outer catch blocks only when the update is
      // mandatory or an installer launch is pending.
      blocking = mandatory; // The broad catch needs the real flag.
      string installerPath = null; string lastFailure = StringTable.NoInstallerDownloaded(); // Verified installer path or last user-facing failure.
      // A hash beginning "ab12cd34ef56..." adds its first 12 lowercase hex characters as a query
      // value. The separator depends on whether the signed URL already has a query.
      string pinnedUrl = manifest.DownloadUrl + (manifest.DownloadUrl.IndexOf('?') >= 0 ? StringTable.QueryAmpersand() : StringTable.CachedText97()) + StringTable.PinQueryPrefix() + NormalizeSha256(sha256).Substring(0, 12).ToLowerInvariant(); // Hash-pinned URL used by the retries.
      // There are at most three attempts. The loop stops at the first file whose hash matches.
      for (int attempt = 1; attempt <= 3 && installerPath == null; attempt++) {
        string downloaded = await UpdateChecker.DownloadInstallerAsync(attempt == 1 ? manifest.DownloadUrl : pinnedUrl, targetVersion, log).ConfigureAwait(false); // The first attempt uses the direct URL; retries use the hash-pinned URL.
        if (string.IsNullOrEmpty(downloaded)) { lastFailure = StringTable.DownloadAttemptFailedPrefix() + attempt.ToString(CultureInfo.InvariantCulture) + StringTable.MessageClose(); continue; }
        try {
          // The handle is closed at once. The file is opened and hashed again below, so a file
          // that changes between the two checks is still rejected.
          using (OpenVerifiedInstaller(downloaded, sha256)) { } // Only a file with the signed hash is accepted.
          installerPath = downloaded;
        } catch (InvalidDataException ex) { log?.Invoke(StringTable.IntegrityAttemptPrefix() + attempt.ToString(CultureInfo.InvariantCulture) + StringTable.IntegrityAttemptSeparator() + ex.Message); UpdateChecker.QuarantineFile(downloaded, log); lastFailure = StringTable.UpdateFailedPrefix() + ex.Message + StringTable.IntegrityRetryPrefix() + attempt.ToString(CultureInfo.InvariantCulture) + StringTable.IntegrityRetrySuffix(); } // Delete the mismatching file, then retry.
      }
      if (installerPath == null) { return UpdateChecker.ReportFailure(mandatory, lastFailure, log); } // All download attempts are exhausted.
      // Run the installer against the already-verified bytes.
      using (InstallerPackage installer = OpenVerifiedInstaller(installerPath, sha256)) {
      if (!CoordinatorImage.IsTrusted(installer.Name)) { return UpdateChecker.ReportFailure(mandatory, StringTable.InstallerNotTrusted(), log); }
      if (ShellLauncher.IsLoweredInstance) {
        // A lowered instance hands the installer to the shell launcher.
        tracker.MarkRequested();
        IntPtr shellStarted = ShellLauncher.StartElevated(installer.Name, repair ? StringTable.RepairArgument() : string.Empty, 30000, log); if (shellStarted == IntPtr.Zero) { return UpdateChecker.ReportFailure(tracker.IsPending(mandatory), StringTable.ShellLaunchFailed(), log); }
        tracker.MarkObserved();
        int exitCode = await Task.Run(() => ShellLauncher.WaitForExitCode(shellStarted)).ConfigureAwait(false); log?.Invoke(StringTable.InstallerExitPrefix() + exitCode.ToString(CultureInfo.InvariantCulture) + StringTable.TargetVersionSeparator() + targetVersion?.ToString() + StringTable.ShellInstallSuffix());
        if (exitCode != 0) { return UpdateChecker.ReportFailure(tracker.IsPending(mandatory), UpdateChecker.DescribeExitCode(exitCode), log); }
        log?.Invoke(StringTable.UpdateCompleted()); UpdateChecker.ShutdownApplication(); return true;
      }
      tracker.MarkRequested();
      Process process;
      try {
        process = Process.Start(new ProcessStartInfo(installer.Name) { UseShellExecute = true, Verb = StringTable.RunAsVerb(), Arguments = repair ? StringTable.RepairArgument() : string.Empty, WorkingDirectory = Path.GetDirectoryName(installer.Name) });
        // Process.Start can return null when no new process was started. The state then stays
        // Requested, which counts as pending.
        if (process != null) { tracker.MarkObserved(); } // The shell started the installer.
      } catch (System.ComponentModel.Win32Exception ex) { tracker.MarkCancelled(ex.NativeErrorCode); throw; }
      using (process) {
        if (process == null) { return UpdateChecker.ReportFailure(tracker.IsPending(mandatory), StringTable.InstallerNotStarted(), log); }
        if (process.Handle == IntPtr.Zero) { throw new InvalidOperationException(StringTable.InstallerHandleMissing()); }
        await Task.Run(new Action(process.WaitForExit)).ConfigureAwait(false); log?.Invoke(StringTable.InstallerExitPrefix() + process.ExitCode.ToString(CultureInfo.InvariantCulture) + StringTable.TargetVersionSeparator() + targetVersion?.ToString());
        if (process.ExitCode != 0) { return UpdateChecker.ReportFailure(tracker.IsPending(mandatory), UpdateChecker.DescribeExitCode(process.ExitCode), log); }
      }
      log?.Invoke(StringTable.UpdateCompleted()); UpdateChecker.ShutdownApplication(); return true;
      }
    } catch (Exception ex) { return UpdateChecker.ReportFailure(tracker.IsPending(blocking), StringTable.UpdateFailedPrefix() + ex.Message, log); }
  }
  private sealed class InstallerPackage : IDisposable { internal readonly string Name; internal FileStream File; internal readonly global::Launcher.ArchiveExtractor.DirectoryPins Directories = new global::Launcher.ArchiveExtractor.DirectoryPins(); internal InstallerPackage(string name) { Name = name; } public void Dispose() { if (File != null) { File.Dispose(); } Directories.Dispose(); } }
  private sealed class UpdateManifest { public string Schema { get; set; } public string LatestVersion { get; set; } public string MinSupportedVersion { get; set; } public string DownloadUrl { get; set; } public string Sha256 { get; set; } public string Signature { get; set; } public bool Mandatory { get; set; } }
  private static async Task<UpdateManifest> FetchManifestAsync(Action<string> log) {
    // A value of 1700000000 gives the same URL within one second and a new one the next second.
    string url = ManifestUrl + StringTable.CacheBustQuery() + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture); // A per-second query value bypasses intermediate caches.
    try {
      // With redirects disabled, a 3xx reply is not a success status. GetStringAsync then throws,
      // so the manifest is read only from the configured URL.
      using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
      using (HttpClient client = new HttpClient(handler)) {
        client.Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds);
        // A manifest body larger than 2 MiB makes the request fail instead of being buffered.
        client.MaxResponseContentBufferSize = 2L * 1024L * 1024L;
        client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.NoCacheHeaderName(), StringTable.NoCacheHeaderValue());
        client.DefaultRequestHeaders.TryAddWithoutValidation(StringTable.NoCachePragmaName(), StringTable.NoCacheHeaderValue());
        string json = await client.GetStringAsync(url).ConfigureAwait(false);
        return ParseManifest(json);
      }
    } catch (Exception ex) { log?.Invoke(StringTable.ManifestFetchFailed() + ex.Message); return null; }
  }
  private static UpdateManifest ParseManifest(string json) {
    if (string.IsNullOrWhiteSpace(json)) { return null; }
    JavaScriptSerializer serializer = new JavaScriptSerializer(); // JSON parser for the manifest.
    Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(json);
    if (values == null) { return null; }
    return new UpdateManifest { Schema = ReadString(values, StringTable.SchemaKey()), LatestVersion = ReadString(values, StringTable.LatestVersionKey()), MinSupportedVersion = ReadString(values, StringTable.MinSupportedVersionKey()), DownloadUrl = ReadString(values, StringTable.DownloadUrlKey()), Sha256 = ReadString(values, StringTable.Sha256Key()), Signature = ReadString(values, StringTable.SignatureKey()), Mandatory = ReadBoolean(values, StringTable.MandatoryKey()) };
  }
  private static string ReadString(Dictionary<string, object> values, string key) {
    object value; // Raw JSON value.
    // A missing or null key becomes an empty string. Values are trimmed, which matches the trimmed
    // fields of the signed message.
    if (!values.TryGetValue(key, out value) || value == null) { return string.Empty; }
    return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
  }
  private static bool ReadBoolean(Dictionary<string, object> values, string key) {
    object value; // Raw mandatory field; a Boolean token or a quoted string.
    if (!values.TryGetValue(key, out value) || value == null) { return false; }
    if (value is bool) { return (bool)value; }
    // A quoted "true" in any letter case also counts as true. Any other text counts as false.
    bool parsed; return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
  }
  private static bool VerifySignature(UpdateManifest manifest, string sha256, Action<string> log) {
    if (manifest == null || string.IsNullOrWhiteSpace(manifest.Signature)) {
      if (log != null) {
        log(StringTable.SignatureMissing()); // A manifest without a launcher signature is ignored.
      }
      return false;
    }
    try {
      byte[] signature = Convert.FromBase64String(manifest.Signature); // Raw release-signature bytes.
      // The message uses the normalized lowercase hash, not the raw manifest text. The signer must
      // hash the installer the same way.
      byte[] message = Encoding.UTF8.GetBytes(BuildSignedMessage(manifest, sha256)); // Exact release-signing message.
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048)) { // RSA public verifier.
        // The public key is loaded only for this check. It is not saved to the key container.
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(StringTable.ReleasePublicKey());
        return rsa.VerifyData(message, CryptoConfig.MapNameToOID(StringTable.CachedText175()), signature); // RSA-SHA256 PKCS#1 v1.5 verification.
      }
    } catch (Exception ex) {
      if (log != null) {
        log(StringTable.SignatureCheckFailed() + ex.Message); // Signing failure: do not apply.
      }
      return false;
    }
  }
  private static bool TryValidateManifest(UpdateManifest manifest, Action<string> log, out string sha256, out Version latestVersion) { sha256 = string.Empty; latestVersion = null; // Schema, versions, download origin, installer digest and signature.
    if (manifest == null || manifest.Schema != StringTable.ManifestSchemaName()) { return false; }
    string normalizedHash = NormalizeSha256(manifest.Sha256); Version latest, minimum; // Installer SHA-256 hex; parsed latest and minimum versions.
    // The minimum is parsed only when present and must not exceed the latest version. The
    // signature is checked last, after every cheaper check has passed.
    if (normalizedHash.Length != 64 || !IsAllowedDownloadUrl(manifest.DownloadUrl) || !TryParseVersion(manifest.LatestVersion, out latest) || (!string.IsNullOrWhiteSpace(manifest.MinSupportedVersion) && (!TryParseVersion(manifest.MinSupportedVersion, out minimum) || CompareVersions(minimum, latest) > 0) || !VerifySignature(manifest, normalizedHash, log))) { return false; }
    sha256 = normalizedHash; latestVersion = latest; return true; // Return only fully signed and origin-validated values.
  }
  private static string BuildSignedMessage(UpdateManifest manifest, string sha256) { // Schema, latest version, minimum, download URL, installer hash and mandatory flag, joined by the separator.
    // The field order and the lowercase "true"/"false" of the mandatory flag must match the signer
    // exactly. Any change breaks every existing signature.
    return (manifest.Schema ?? string.Empty).Trim() + StringTable.FieldSeparator() + (manifest.LatestVersion ?? string.Empty).Trim() + StringTable.FieldSeparator() + (manifest.MinSupportedVersion ?? string.Empty).Trim() + StringTable.FieldSeparator() + (manifest.DownloadUrl ?? string.Empty).Trim() + StringTable.FieldSeparator() + sha256.ToLowerInvariant() + StringTable.FieldSeparator() + manifest.Mandatory.ToString().ToLowerInvariant();
  }
  private static void QuarantineFile(string path, Action<string> log) { try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) { File.Delete(path); } } catch (Exception ex) { try { if (log != null) { log(StringTable.QuarantineFailed() + ex.GetType().Name); } } catch { } } } // Best-effort; it never masks the failed verification.
  private static bool ReportFailure(bool mandatory, string message, Action<string> log) {
    if (log != null) { log(message); }
    // A mandatory failure waits up to 4000 ms for the report to be sent, because the launcher
    // closes right after. A non-mandatory failure does not wait.
    ReportClient.SendReport(StringTable.ReportCategory(), StringTable.ReportMandatoryPrefix() + (mandatory ? StringTable.OneDigit() : StringTable.ZeroDigit()) + StringTable.ReportSeparator() + message, log, mandatory ? 4000 : 0);
    if (!mandatory) { return false; } // Managed launch may still proceed with the current setup.
    MessageBox.Show(message + StringTable.RestartAdvice(), StringTable.UpdateDialogTitle(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
    UpdateChecker.ShutdownApplication(); // A mandatory update failure closes the launcher.
    return true;
  }
  private static void ClearLoopGuards() {
    DeleteStagedFile(UpdateAttemptFlagPath);
    DeleteStagedFile(RedirectAttemptFlagPath);
  }
  /// <summary>
  /// Callers may be on a pool thread after ConfigureAwait(false). BeginInvoke queues the shutdown
  /// on the UI dispatcher, and any failure there is ignored.
  /// </summary>
  private static void ShutdownApplication() { try { if (Application.Current != null && Application.Current.Dispatcher != null) { Application.Current.Dispatcher.BeginInvoke((System.Action)(() => Application.Current.Shutdown())); } } catch { } } // The launcher closes while its updater runs.
  internal static string DescribeExitCode(int exitCode) {
    string reason;
    switch (exitCode) {
    case 1: reason = StringTable.ExitCodeBadParameters(); break; // Generic installer / bad parameters.
    case 2: reason = StringTable.ExitCodeDataFailure(); break; // Generic data failure.
    case 5: reason = StringTable.ExitCodeAccessDenied(); break; // Generic access denied.
    case 8: reason = StringTable.ExitCodeNoResources(); break; // Generic insufficient resources.
    default: reason = StringTable.ExitCodeUnknownPrefix() + exitCode.ToString(CultureInfo.InvariantCulture); break;
    }
    return StringTable.ExitCodeMessagePrefix() + reason + StringTable.ExitCodeSeparator() + exitCode.ToString(CultureInfo.InvariantCulture) + StringTable.ExitCodeMessageSuffix(); // Friendly update-failure message.
  }
  internal static string DetectPayloadKind(Stream stream) {
    try {
      if (stream == null || !stream.CanSeek) { return StringTable.CachedText49(); }
      // The caller's position is restored after reading the prefix, so hashing or error reporting
      // is not affected.
      long position = stream.Position; stream.Position = 0; byte[] prefix = new byte[64]; // Small prefix used only for installer identity checks.
      int read = stream.Read(prefix, 0, prefix.Length); stream.Position = position;
      if (read == 0) { return StringTable.KindEmpty(); }
      if (read >= 2 && prefix[0] == (byte)'M' && prefix[1] == (byte)'Z') { return StringTable.KindExecutable(); }
      int index = 0;
      // A UTF-8 byte order mark and leading whitespace are skipped before looking for markup.
      if (read >= 3 && prefix[0] == 0xef && prefix[1] == 0xbb && prefix[2] == 0xbf) { index = 3; }
      while (index < read && (prefix[index] == (byte)' ' || prefix[index] == (byte)'\t' || prefix[index] == (byte)'\r' || prefix[index] == (byte)'\n')) { index++; }
      if (index < read && prefix[index] == (byte)'<') { return StringTable.KindMarkup(); }
      // Tab, line feed, carriage return and other bytes from 9 to 13, plus printable ASCII from 32
      // to 126, count as text. Any other byte makes the prefix binary.
      for (int i = 0; i < read; i++) { if (prefix[i] < 9 || (prefix[i] > 13 && prefix[i] < 32) || prefix[i] > 126) { return StringTable.KindBinary(); } }
      return StringTable.KindText();
    } catch { return StringTable.CachedText49(); }
  }
  private static InstallerPackage OpenVerifiedInstaller(string path, string expectedSha256) { // Single unshared handle used by the trust and hash checks.
    string fullPath = Path.GetFullPath(path); // Full path.
    InstallerPackage package = new InstallerPackage(fullPath);
    try {
      package.Directories.PinAncestors(Path.GetDirectoryName(fullPath));
      package.File = global::Launcher.ArchiveExtractor.OpenExclusive(fullPath);
      // The hash is computed on the very same handle that stays open.
      if (expectedSha256 == null) {
        if (!CoordinatorImage.IsTrusted(fullPath)) { throw new InvalidDataException(StringTable.TrustCheckFailed()); }
      }
      else {
        string expected = NormalizeSha256(expectedSha256); // Expected installer hash.
        string actual; using (SHA256 sha = SHA256.Create()) { actual = BitConverter.ToString(sha.ComputeHash(package.File)).Replace(StringTable.CachedText179(), StringTable.CachedText180()); }
        // The message gives the file length, the payload kind and only the first 8 hex characters
        // of each hash.
        if (expected.Length != 64 || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException(StringTable.HashMismatchPrefix() + package.File.Length.ToString(CultureInfo.InvariantCulture) + StringTable.HashMismatchKindSeparator() + DetectPayloadKind(package.File) + StringTable.HashMismatchExpectedSeparator() + expected.Substring(0, 8).ToLowerInvariant() + StringTable.HashMismatchActualSeparator() + actual.Substring(0, 8).ToLowerInvariant() + StringTable.MessageClose()); }
        package.File.Position = 0;
      }
      // On success the caller owns the package and must dispose it. On failure it is disposed here
      // before the exception leaves.
      return package;
    } catch { package.Dispose(); throw; }
  }
  private static async Task CopyBoundedAsync(Stream input, Stream output, long limit, CancellationToken cancellationToken) { // Cancellation can interrupt a blocked read.
    byte[] buffer = new byte[80 * 1024]; // Transfers in 80 KiB chunks so memory is bounded.
    long total = 0; Task cancelled = Task.Delay(Timeout.Infinite, cancellationToken); // Completes only when cancellation is requested.
    while (true) {
      cancellationToken.ThrowIfCancellationRequested();
      Task<int> read = input.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
      // A network read may ignore the token. Racing it against the cancellation task lets the
      // deadline end a stalled read, and the abandoned read's fault is still observed.
      if (await Task.WhenAny(read, cancelled).ConfigureAwait(false) != read) { read.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously); cancellationToken.ThrowIfCancellationRequested(); } // A late read fault is still observed.
      int count = await read.ConfigureAwait(false);
      if (count == 0) { break; }
      // The check runs before the write, so at most MaxInstallerBytes ever reach the disk. A limit
      // of 100 with 90 bytes written rejects any chunk larger than 10 bytes.
      if (count > limit - total) { throw new InvalidDataException(StringTable.DownloadTooLarge()); }
      await output.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false); total += count;
    }
  }
  private static async Task<string> DownloadInstallerAsync(string downloadUrl, Version latestVersion, Action<string> log) { // The latest version names the staged installer file.
    string stagingFolder = Path.Combine(Path.GetTempPath(), StringTable.StagingFolderName()); // Staging folder in the temp directory.
    string versionPart = latestVersion.ToString().Replace('.', '_'); // File-name version component.
    string installerPath = Path.Combine(stagingFolder, StringTable.InstallerFilePrefix() + versionPart + StringTable.CachedText161()); // Versioned temp installer path.
    bool created = false, completed = false;
    try {
      using (global::Launcher.ArchiveExtractor.DirectoryPins pins = new global::Launcher.ArchiveExtractor.DirectoryPins()) { pins.PinDirectory(stagingFolder); // Pin the fixed temp root.
      // An existing file is returned without setting created, so the finally block never deletes
      // it. A mismatching file is removed by the caller's quarantine step.
      if (File.Exists(installerPath)) { return installerPath; } // Reused as is; the caller still re-hashes.
      // Three minutes covers the connection, the headers and the whole body together.
      using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3))) // Total download deadline.
      using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
      using (HttpClient client = new HttpClient(handler)) {
        // Without this, the HttpClient default timeout would also apply and could end a slow
        // download before the three-minute deadline.
        client.Timeout = Timeout.InfiniteTimeSpan; // CancellationTokenSource is the sole wall-time control.
        using (HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) { // Headers only: the deadline then covers the body.
          if (!response.IsSuccessStatusCode) { log?.Invoke(StringTable.DownloadStatusPrefix() + ((int)response.StatusCode).ToString()); return null; }
          long? declaredLength = response.Content.Headers.ContentLength; // Declared length; validated again after the write.
          if (declaredLength.HasValue && declaredLength.Value > MaxInstallerBytes) { log?.Invoke(StringTable.DeclaredLengthTooLarge()); return null; } // No unbounded write starts.
          using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
          using (FileStream file = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, true)) { // Create exclusively; partial files are deleted.
            created = true; await CopyBoundedAsync(body, file, MaxInstallerBytes, timeout.Token).ConfigureAwait(false); // Recorded only after exclusive creation, so an existing file is never treated as ours.
            // Files of 1024 bytes or less are rejected. This also catches an error page served
            // with a success status.
            if (file.Length <= 1024) { throw new InvalidDataException(StringTable.DownloadTooSmall()); } // Too small to be an installer.
            // A body shorter or longer than the declared Content-Length is rejected, even if it
            // stays under the limit.
            if (declaredLength.HasValue && file.Length != declaredLength.Value) { throw new InvalidDataException(StringTable.LengthMismatchPrefix() + file.Length.ToString(CultureInfo.InvariantCulture) + StringTable.LengthMismatchSeparator() + declaredLength.Value.ToString(CultureInfo.InvariantCulture) + StringTable.LengthMismatchSuffix()); }
          }
        }
      }
      completed = true; return installerPath;
      }
    }
    catch (Exception ex) { log?.Invoke(StringTable.DownloadFailedPrefix() + ex.Message); return null; } // The caller reports the failure.
    finally { if (created && !completed) { UpdateChecker.DeleteStagedFile(installerPath); } }
  }
  private static Version GetInstalledVersion() { return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0); } // Executing-assembly version.
  private static bool IsLegacyHost() { try { string fileName = Path.GetFileName(Assembly.GetExecutingAssembly().Location); return FeatureGate.Enabled && fileName.Equals(StringTable.LegacyHostFileName(), StringComparison.OrdinalIgnoreCase); } catch { return false; } } // A renamed file is not the known legacy host, even when redirection is enabled.
  private static bool TryParseVersion(string text, out Version version) { // Tolerant manifest parse.
    version = null;
    if (string.IsNullOrWhiteSpace(text)) { return false; }
    string[] parts = text.Trim().Split('.'); // Dotted numeric fields.
    // Fields are padded with zeros to at least three, so "2" becomes three fields.
    // Version.TryParse then needs no more than four numeric fields.
    while (parts.Length < 3) { Array.Resize(ref parts, parts.Length + 1); parts[parts.Length - 1] = StringTable.ZeroDigit(); }
    return Version.TryParse(string.Join(StringTable.CachedText152(), parts), out version);
  }
  private static bool IsBelowMinimum(Version installed, string minimum) { Version parsed; return TryParseVersion(minimum, out parsed) && CompareVersions(installed, parsed) < 0; } // Running version is below an optional signed minimum.
  private static int CompareVersions(Version left, Version right) { // Numeric comparison with undefined fields treated as zero.
    Version normalizedLeft = new Version(Math.Max(left.Major, 0), Math.Max(left.Minor, 0), Math.Max(left.Build, 0), Math.Max(left.Revision, 0)); // First version as nonnegative fields.
    Version normalizedRight = new Version(Math.Max(right.Major, 0), Math.Max(right.Minor, 0), Math.Max(right.Build, 0), Math.Max(right.Revision, 0)); // Second version in the same normalized shape.
    return normalizedLeft.CompareTo(normalizedRight);
  }
  /// <summary>
  /// The scheme, host and path prefix are compared without regard to case. The URL must be absolute
  /// HTTPS on the fixed host.
  /// </summary>
  private static bool IsAllowedDownloadUrl(string text) { Uri url; if (!Uri.TryCreate(text, UriKind.Absolute, out url)) { return false; } if (!string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) { return false; } return string.Equals(url.Host, StringTable.UpdateHost(), StringComparison.OrdinalIgnoreCase) && url.AbsolutePath.StartsWith(StringTable.UpdatePathPrefix(), StringComparison.OrdinalIgnoreCase); } // Only HTTPS on the fixed host and path prefix.
  private static string NormalizeSha256(string text) {
    if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
    // The result is either exactly 64 lowercase hex characters or an empty string. Callers test
    // the length to reject the empty case.
    string hash = text.Trim().Replace(StringTable.CachedText179(), string.Empty).ToLowerInvariant(); // Hash without separators.
    if (hash.Length != 64) { return string.Empty; }
    for (int i = 0; i < hash.Length; i++) { char c = hash[i]; if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) { return string.Empty; } }
    return hash;
  }
  /// <summary>
  /// Failures are ignored, so clearing loop guards or partial files never ends an update check.
  /// </summary>
  private static void DeleteStagedFile(string path) { try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) { global::Launcher.ArchiveExtractor.DeleteFile(path); } } catch { } }
}
}
