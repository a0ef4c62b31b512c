/*
 * Turns a game version's JSON (already parsed into dictionaries) into a local classpath,
 * downloading each allowed library and extracting native archives, and builds the JVM logging
 * argument from the same JSON. Every on-disk target derived from JSON paths goes through
 * CombineWithinFolder, so a path that resolves outside its base folder throws instead of being
 * written. Java lookup runs FindVersionJavaAsync to FindJavaRuntimeAsync to
 * FindManagedJavaRuntimeAsync, which weighs the launcher's own runtime against a search. After a
 * process starts, the code waits, checks whether it is still alive and reports the result on the
 * UI thread.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GarleRen.Coordinator.Protocol;
using Integrity;
using Path = System.IO.Path;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the classpath as existing artifact files in JSON order, or null when a required
        /// library or native cannot be obtained or anything throws. Natives are extracted into
        /// nativeDir and are never added to the classpath.
        /// </summary>
        private async Task<List<string>> DownloadLibrariesAsync(Dictionary<string, object> versionJson, string nativeDir)
        {
            try
            {
                Directory.CreateDirectory(vanillaLibrariesFolder);
                List<string> classpathEntries = new List<string>();

                foreach (object libraryObj in ToObjectList(GetValueOrNull(versionJson, "libraries")))
                {
                    Dictionary<string, object> library = AsDictionary(libraryObj);
                    // Libraries whose rules fail the allow check are skipped entirely, neither
                    // downloaded nor added to the classpath.
                    if (!IsLibraryAllowed(GetValueOrNull(library, "rules"))) continue;

                    Dictionary<string, object> downloads = AsDictionary(GetValueOrNull(library, "downloads"));
                    Dictionary<string, object> artifact = AsDictionary(GetValueOrNull(downloads, "artifact"));
                    Dictionary<string, object> classifiers = AsDictionary(GetValueOrNull(downloads, "classifiers"));
                    // A library with classifiers or a natives descriptor gets no name-derived main
                    // artifact, so a natives-only entry does not produce a guessed jar path.
                    bool hasClassifierNatives = classifiers.Count > 0;
                    bool hasNativeDescriptor = AsDictionary(GetValueOrNull(library, "natives")).Count > 0;
                    string artifactPath = GetStringValue(artifact, "path");
                    string artifactUrl = GetStringValue(artifact, "url");
                    if (string.IsNullOrWhiteSpace(artifactPath) && !hasClassifierNatives && !hasNativeDescriptor)
                        artifactPath = MavenCoordinateToPath(GetStringValue(library, "name"), null);
                    if (!string.IsNullOrWhiteSpace(artifactPath))
                    {
                        // Missing URLs are built from the repository base plus the relative path
                        // with forward slashes, e.g. "a/b/c.jar" becomes defaultMavenRepoUrl +
                        // "a/b/c.jar".
                        if (string.IsNullOrWhiteSpace(artifactUrl))
                            artifactUrl = defaultMavenRepoUrl + artifactPath.Replace('\\', '/');

                        // If the JSON path escapes the libraries folder, this throws, and the
                        // outer catch turns that into a null result.
                        string artifactTarget = CombineWithinFolder(vanillaLibrariesFolder, artifactPath.Replace('/', Path.DirectorySeparatorChar));
                        bool artifactReady = false;
                        // A file already on disk is treated as ready and skips the download.
                        if (File.Exists(artifactTarget))
                        {
                            artifactReady = true;
                        }
                        else
                        {
                            artifactReady = await DownloadFirstAvailableAsync(BuildDownloadUrls(artifactUrl, artifactPath), artifactTarget);
                        }

                        // Libraries carrying the Optifine marker are skipped with a log line,
                        // including their natives; any other failure aborts the whole method with
                        // null.
                        if (!artifactReady)
                        {
                            AppendLauncherLog(startupStatusLibPrefix + artifactPath);
                            if (ContainsOptifineMarker(library))
                            {
                                AppendLauncherLog(startupLibSkipPrefix + artifactPath);
                                continue;
                            }
                            return null;
                        }
                        // Added only if the file is really present after the ready check.
                        if (File.Exists(artifactTarget))
                            classpathEntries.Add(artifactTarget);
                    }

                    // A blank classifier means this library has no natives to fetch here.
                    string nativeClassifier = GetNativesClassifier(library);
                    if (!string.IsNullOrWhiteSpace(nativeClassifier))
                    {
                        Dictionary<string, object> nativeDownload = AsDictionary(GetValueOrNull(classifiers, nativeClassifier));
                        string nativePath = GetStringValue(nativeDownload, "path");
                        string nativeUrl = GetStringValue(nativeDownload, "url");
                        // Unlike the main artifact, the native path falls back to the Maven name
                        // plus the classifier whenever the classifier entry lacks a path.
                        if (string.IsNullOrWhiteSpace(nativePath))
                            nativePath = MavenCoordinateToPath(GetStringValue(library, "name"), nativeClassifier);
                        if (!string.IsNullOrWhiteSpace(nativePath))
                        {
                            if (string.IsNullOrWhiteSpace(nativeUrl))
                                nativeUrl = defaultMavenRepoUrl + nativePath.Replace('\\', '/');
                            string nativeTarget = CombineWithinFolder(vanillaLibrariesFolder, nativePath.Replace('/', Path.DirectorySeparatorChar));
                            bool nativeReady = false;
                            if (File.Exists(nativeTarget))
                            {
                                nativeReady = true;
                            }
                            else
                            {
                                nativeReady = await DownloadFirstAvailableAsync(BuildDownloadUrls(nativeUrl, nativePath), nativeTarget);
                            }

                            if (!nativeReady)
                            {
                                AppendLauncherLog(startupStatusNativePrefix + nativePath);
                                if (ContainsOptifineMarker(library))
                                {
                                    AppendLauncherLog(startupNativeSkipPrefix + nativePath);
                                    continue;
                                }
                                return null;
                            }
                            // The library itself is passed along, so extraction can consult its
                            // own entries.
                            if (File.Exists(nativeTarget))
                                ExtractNativeArchive(nativeTarget, nativeDir, library);
                        }
                    }
                }
                return classpathEntries;
            }
            catch (Exception ex)
            {
                // Exceptions, including path-escape errors from CombineWithinFolder, are logged by
                // message and reported as null, the same as a missing library.
                AppendLauncherLog(startupLibErrorPrefix + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the client logging JVM argument with "${path}" replaced by the local config
        /// file, e.g. "-Dlog4j.configurationFile=${path}" gets the file path under the version
        /// folder. Any missing piece or failure yields an empty string, so the launch goes on
        /// without a logging argument.
        /// </summary>
        private async Task<string> BuildLoggingArgumentAsync(Dictionary<string, object> versionJson, string versionId)
        {
            try
            {
                Dictionary<string, object> logging = AsDictionary(GetValueOrNull(versionJson, "logging"));
                Dictionary<string, object> client = AsDictionary(GetValueOrNull(logging, "client"));
                string argument = GetStringValue(client, "argument");
                string fileUrl = GetStringValue(AsDictionary(GetValueOrNull(client, "file")), "url");
                string fileId = GetStringValue(AsDictionary(GetValueOrNull(client, "file")), "id");
                if (string.IsNullOrWhiteSpace(argument) || string.IsNullOrWhiteSpace(fileUrl)) return string.Empty;
                // A default file name is used when the JSON gives no id.
                if (string.IsNullOrWhiteSpace(fileId)) fileId = "log4j2_112.xml";

                // The config lives in the version's own folder; an id that would leave that folder
                // throws and is caught below.
                string target = CombineWithinFolder(Path.Combine(vanillaVersionsFolder, versionId), fileId);
                // The download happens only when the file is absent; a failed download means no
                // logging argument rather than one pointing at a missing file.
                if (!File.Exists(target) && !await DownloadFileAsync(fileUrl, target)) return string.Empty;
                return argument.Replace("${path}", target);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(startupLogConfigErrorPrefix + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Joins a relative path onto a base folder and throws unless the resolved full path stays
        /// inside it. Example: base "C:\libs" and "..\x.dll" resolve to "C:\x.dll", which does not
        /// start with "C:\libs\" and throws. A null or empty base is checked against the current
        /// directory, and the comparison ignores case. The combined path, not the full one, is
        /// returned.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            string combined = Path.Combine(baseFolder ?? string.Empty, relativePath);
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as "C:\libs2" from passing as inside
            // "C:\libs".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(combined);
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path leaves its base folder: " + relativePath);
            return combined;
        }

        /// <summary>
        /// Lazily yields each java.exe found in the PATH directories, in PATH order, once per file
        /// regardless of case. Entries are trimmed of spaces and surrounding quotes, so a quoted
        /// PATH entry still matches.
        /// </summary>
        private static IEnumerable<string> EnumeratePathJavaCandidates()
        {
            HashSet<string> seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string[] searchDirectories = pathValue.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < searchDirectories.Length; i++)
            {
                string directory = searchDirectories[i].Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(directory))
                    continue;

                string candidate = Path.Combine(directory, "java.exe");
                if (File.Exists(candidate) && seenFiles.Add(candidate))
                    yield return candidate;
            }
        }

        private async Task<string> FindVersionJavaAsync(Dictionary<string, object> versionJson)
        {
            int requiredMajor = GetRequiredJavaMajor(versionJson);
            string preferredComponent = GetPreferredJavaComponent(versionJson);
            // Both the required major version and the preferred component come from the version
            // JSON.
            return await FindJavaRuntimeAsync(requiredMajor, preferredComponent, "game").ConfigureAwait(false);
        }

        private async Task<string> FindJavaRuntimeAsync(int requiredMajor, string preferredComponent, string label)
        {
            // Always searches with preferManagedRuntime false, so the launcher's runtime is
            // considered first.
            return await FindManagedJavaRuntimeAsync(requiredMajor, preferredComponent, label, false).ConfigureAwait(false);
        }

        /// <summary>
        /// With preferManagedRuntime false: a launcher runtime that is 64-bit, or any launcher
        /// runtime on a 32-bit OS, is reused at once. A 32-bit launcher runtime on a 64-bit OS
        /// triggers a search and is kept only if the search finds nothing. With no launcher
        /// runtime, the search result is returned, or null. With true, the search runs first and is
        /// not repeated.
        /// </summary>
        private async Task<string> FindManagedJavaRuntimeAsync(int requiredMajor, string preferredComponent, string label, bool preferManagedRuntime)
        {
            if (preferManagedRuntime)
            {
                string preferredManaged = await SearchJavaRuntimeAsync(requiredMajor, preferredComponent, label).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(preferredManaged))
                    return preferredManaged;
            }

            string launcherManaged = SelectJavaRuntimePath(requiredMajor, false);
            if (!string.IsNullOrWhiteSpace(launcherManaged))
            {
                if (IsJava64Bit(launcherManaged) || !Environment.Is64BitOperatingSystem)
                {
                    AppendLauncherLog(string.Format(startupRuntimeReuseLauncher, launcherManaged, label, requiredMajor));
                    return launcherManaged;
                }

                if (!preferManagedRuntime)
                {
                    AppendLauncherLog(startupRuntimeReuseEta + launcherManaged);
                    string preferredManaged = await SearchJavaRuntimeAsync(requiredMajor, preferredComponent, label).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(preferredManaged))
                        return preferredManaged;
                }

                AppendLauncherLog(string.Format(startupRuntimeReuseFallback, launcherManaged, label, requiredMajor));
                return launcherManaged;
            }

            if (!preferManagedRuntime)
            {
                string preferredManaged = await SearchJavaRuntimeAsync(requiredMajor, preferredComponent, label).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(preferredManaged))
                    return preferredManaged;
            }

            AppendLauncherLog(string.Format(startupRuntimeFallbackMultiInstance, label, requiredMajor));
            return null;
        }

        /// <summary>
        /// Yields candidates lazily in priority order: the literal "internal", then the environment
        /// override, then the first line read from the portable-Java path under the application
        /// directory and under the launcher folder. Blank values are skipped.
        /// </summary>
        private IEnumerable<string> ExplicitPortableJavaCandidates()
        {
            yield return "internal";

            string env = Environment.GetEnvironmentVariable(LauncherConstants.ENV_PORTABLE_JAVA);
            if (!string.IsNullOrWhiteSpace(env))
                yield return env;

            string[] roots = new string[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LauncherConstants.PORTABLE_JAVA_DIR),
                Path.Combine(launcherFolder, LauncherConstants.PORTABLE_JAVA_DIR)
            };

            for (int i = 0; i < roots.Length; i++)
            {
                string candidate = ReadFirstLine(roots[i]);
                if (!string.IsNullOrWhiteSpace(candidate))
                    yield return candidate;
            }
        }

        /// <summary>
        /// Waits for the game's host window, bounded by the launcher lifetime token. The shown flag
        /// and the timeline log are set only when the window appeared. HideIfIdle always runs on
        /// the UI thread with the result.
        /// </summary>
        private async Task MonitorGameWindowAsync()
        {
            bool windowShown = await AntiCheatMonitor.WaitForHostWindowAsync(launcherLifetime.Token, AppendLauncherLog);
            if (windowShown)
            {
                gameWindowShown = true;
                LogLaunchTimeline();
            }
            RunOnUiThread(() => HideIfIdle(windowShown));
        }

        private async Task<bool> ConfirmProcessStartAsync(Process startedProcess, string label)
        {
            return await ConfirmProcessStartWithFailureAsync(startedProcess, label, true).ConfigureAwait(false);
        }

        /// <summary>
        /// After a fixed two-second wait, the launch counts as successful only if the process is
        /// still running. A null process or an error reading its state counts as failure. The exit
        /// code stays 0 unless the process is known to have exited. Because of
        /// ConfigureAwait(false), both outcomes are marshalled back through RunOnUiThread.
        /// </summary>
        private async Task<bool> ConfirmProcessStartWithFailureAsync(Process startedProcess, string label, bool showFailureMessage)
        {
            await Task.Delay(2000).ConfigureAwait(false);

            bool stillRunning = false;
            int exitCode = 0;
            try
            {
                stillRunning = startedProcess != null && !startedProcess.HasExited;
                if (startedProcess != null && startedProcess.HasExited)
                    exitCode = startedProcess.ExitCode;
            }
            catch
            {
                stillRunning = false;
            }

            if (stillRunning)
            {
                RunOnUiThread(() => OnLaunchSucceeded(label, showFailureMessage));
                return true;
            }

            AppendLauncherLog(string.Format(startupProcessExitedEarly, label, exitCode));
            RunOnUiThread(() => OnLaunchFailed(label, showFailureMessage));
            return false;
        }
    }
}
