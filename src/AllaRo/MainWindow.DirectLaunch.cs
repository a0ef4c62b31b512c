using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using StringTable = App.Strings.StringTable;

namespace AllaRo
{
    // The direct play path of OptiFine builds, remote profiles and plain versions: the launcher
    // prepares the version itself and runs its Java process.
    public partial class MainWindow : Window
    {
        private const string StandardOutputName = "stdout";

        /// <summary>
        /// The repository of libraries whose metadata gives a Maven path but no address.
        /// </summary>
        private readonly string defaultMavenRepoUrl = StringTable.DefaultMavenRepoUrl();

        /// <summary>
        /// A plain version runs from its own version JSON. Returns once the game has ended or the
        /// launch failed; the caller then ends the session tracking.
        /// </summary>
        private Task LaunchVanillaVersionAsync(LauncherVersionItem selectedVersion)
        {
            return RunDirectLaunchAsync(async () =>
            {
                EnsureLauncherFolder();
                Dictionary<string, object> versionJson = await LoadVersionJsonAsync(selectedVersion);
                if (versionJson == null || versionJson.Count == 0)
                {
                    ShowErrorMessage(StringTable.DirectLaunchFilesFailedText());
                    return;
                }

                await Task.Run(() => RunGameAsync(selectedVersion, selectedVersion.Id, versionJson, launcherFolder, null));
            });
        }

        /// <summary>
        /// An OptiFine build: its jar is downloaded once into the OptiFine folder, then its base
        /// version runs through LaunchWrapper with OptiFine's tweaker.
        /// </summary>
        private Task LaunchOptiFineAsync(LauncherVersionItem selectedVersion)
        {
            return RunDirectLaunchAsync(async () =>
            {
                EnsureLauncherFolder();
                Dictionary<string, object> versionJson = await LoadVersionJsonAsync(FindVanillaVersion(selectedVersion.BaseVersionId));
                // Stored under the name that ScanInstalledVersions looks for.
                string optiFineJar = Path.Combine(optifineFolder, "versions", SanitizeFileName(selectedVersion.OptiFineFileName));
                if (versionJson != null && versionJson.Count > 0 && !IsFileLargerThan(optiFineJar, 1024))
                {
                    string downloadUrl = await ResolveOptiFineDownloadUrlAsync(selectedVersion);
                    if (string.IsNullOrWhiteSpace(downloadUrl) || !await DownloadFileAsync(downloadUrl, optiFineJar))
                        versionJson = null;
                }

                if (versionJson == null || versionJson.Count == 0)
                {
                    ShowErrorMessage(StringTable.DirectLaunchFilesFailedText());
                    return;
                }

                // LaunchWrapper comes from the default repository like any library without an address.
                versionJson["mainClass"] = "net.minecraft.launchwrapper.Launch";
                versionJson["minecraftArguments"] = GetStringValue(versionJson, "minecraftArguments") + " --tweakClass optifine.OptiFineTweaker";
                // From 1.13 on, BuildGameArguments reads arguments.game in place of minecraftArguments.
                Dictionary<string, object> arguments = AsDictionary(GetValueOrNull(versionJson, "arguments"));
                if (arguments.ContainsKey("game"))
                    arguments["game"] = ToObjectList(arguments["game"]).Concat(new object[] { "--tweakClass", "optifine.OptiFineTweaker" }).ToList();
                Dictionary<string, object> launchWrapper = new Dictionary<string, object>
                {
                    ["downloads"] = new Dictionary<string, object> { ["artifact"] = new Dictionary<string, object> { ["path"] = LaunchWrapperMavenPath } }
                };
                versionJson["libraries"] = new List<object> { launchWrapper }.Concat(ToObjectList(GetValueOrNull(versionJson, "libraries"))).ToList();
                await Task.Run(() => RunGameAsync(selectedVersion, selectedVersion.BaseVersionId, versionJson, launcherFolder, optiFineJar));
                RunOnUiThread(EndSessionTracking);
            });
        }

        /// <summary>
        /// A remote profile: its version JSON, downloaded again on every launch, is laid over the
        /// base version it inherits from, its mods are brought up to date in its own game folder,
        /// and it runs from there.
        /// </summary>
        private Task LaunchRemoteProfileAsync(LauncherVersionItem selectedVersion)
        {
            return RunDirectLaunchAsync(async () =>
            {
                Dictionary<string, object> versionJson = await LoadVersionJsonAsync(selectedVersion);
                string jarId = selectedVersion.Id;
                if (versionJson != null && versionJson.Count > 0)
                {
                    // Loader libraries name only their repository; the file is the repository plus
                    // the Maven path.
                    foreach (Dictionary<string, object> library in ToObjectList(GetValueOrNull(versionJson, "libraries")).Select(AsDictionary))
                    {
                        string repository = GetStringValue(library, "url");
                        string path = MavenCoordinateToPath(GetStringValue(library, "name"), null);
                        if (path != null && IsTrustedHttpsUrl(repository) && !library.ContainsKey("downloads"))
                            library["downloads"] = new Dictionary<string, object> { ["artifact"] = new Dictionary<string, object> { ["path"] = path, ["url"] = repository.TrimEnd('/') + "/" + path } };
                    }

                    string baseId = GetStringValue(versionJson, "inheritsFrom");
                    if (string.IsNullOrWhiteSpace(baseId))
                        baseId = selectedVersion.BaseVersionId;
                    if (!string.IsNullOrWhiteSpace(baseId) && !baseId.Equals(selectedVersion.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // The base id names a folder under versions, so it must be a plain name.
                        Dictionary<string, object> baseJson = IsValidProfileName(baseId) ? await LoadVersionJsonAsync(FindVanillaVersion(baseId)) : null;
                        versionJson = baseJson == null || baseJson.Count == 0 ? null : MergeInheritedVersion(baseJson, versionJson);
                        jarId = baseId;
                    }
                }

                string gameDirectory = string.IsNullOrWhiteSpace(selectedVersion.RemoteProfileGameDirectory)
                    ? launcherFolder
                    : CombineWithinFolder(launcherFolder, selectedVersion.RemoteProfileGameDirectory);
                CreateDefaultConfig(gameDirectory);
                if (versionJson == null || versionJson.Count == 0 || !await Task.Run(() => UpdateRemoteModsAsync(selectedVersion.RemoteMods, gameDirectory)))
                {
                    ShowErrorMessage(StringTable.DirectLaunchFilesFailedText());
                    return;
                }

                await Task.Run(() => RunGameAsync(selectedVersion, jarId, versionJson, gameDirectory, null));
                RunOnUiThread(EndSessionTracking);
            });
        }

        /// <summary>
        /// One launch at a time: the play controls stay locked until the game has started or the
        /// launch failed, and a second launch is refused until the game has ended. An unexpected
        /// error is logged and shown as an internal error.
        /// </summary>
        private async Task RunDirectLaunchAsync(Func<Task> launch)
        {
            if (isClosing || isLaunching || Interlocked.CompareExchange(ref launchOperationInFlight, 1, 0) != 0)
                return;

            isLaunching = true;
            PlayButton.IsEnabled = false;
            SetProgress(5, StringTable.DirectLaunchFilesText());
            try
            {
                await launch();
            }
            catch (Exception ex)
            {
                AppendLauncherLog("[Launch] Direct launch failed: " + ex.GetType().Name + ": " + ex.Message);
                if (!isClosing)
                    ShowErrorMessage(null);
            }
            finally
            {
                Interlocked.Exchange(ref launchOperationInFlight, 0);
            }
        }

        /// <summary>
        /// Brings the client jar, libraries, natives and assets up to date, finds the Java runtime,
        /// starts the game and waits until it ends. A failed step has shown its message.
        /// </summary>
        private async Task RunGameAsync(LauncherVersionItem version, string jarId, Dictionary<string, object> versionJson, string gameDirectory, string optiFineJar)
        {
            string label = version.Id;
            Dictionary<string, object> client = AsDictionary(GetValueOrNull(AsDictionary(GetValueOrNull(versionJson, "downloads")), "client"));
            string clientJar = Path.Combine(vanillaVersionsFolder, jarId, jarId + ".jar");
            long clientSize = GetLongValue(client, "size");
            string clientSha1 = GetStringValue(client, "sha1");
            bool clientReady = FileMatchesSizeAndHash(clientJar, clientSize, clientSha1)
                || (await DownloadFileAsync(GetStringValue(client, "url"), clientJar) && FileMatchesSizeAndHash(clientJar, clientSize, clientSha1));
            SetProgress(20, StringTable.DirectLaunchFilesText());

            string nativeDir = Path.Combine(nativesFolder, jarId);
            Directory.CreateDirectory(nativeDir);
            List<string> classpath = clientReady ? await DownloadLibrariesAsync(versionJson, nativeDir) : null;
            Dictionary<string, object> assetIndex = AsDictionary(GetValueOrNull(versionJson, "assetIndex"));
            string assetIndexId = GetStringValue(assetIndex, "id");
            if (string.IsNullOrWhiteSpace(assetIndexId))
                assetIndexId = GetStringValue(versionJson, "assets");
            string assetIndexPath = Path.Combine(indexesFolder, SanitizeFileName(assetIndexId) + ".json");
            if (classpath == null
                || (!FileMatchesSizeAndHash(assetIndexPath, GetLongValue(assetIndex, "size"), GetStringValue(assetIndex, "sha1"))
                    && !await DownloadFileAsync(GetStringValue(assetIndex, "url"), assetIndexPath))
                || !await DownloadAssetsAsync(assetIndexPath, 40, 78))
            {
                AppendLauncherLog("[Launch] Game files incomplete: " + label + (clientReady ? string.Empty : " (client jar)"));
                ShowErrorMessage(StringTable.DirectLaunchFilesFailedText());
                return;
            }

            classpath.Add(clientJar);
            if (optiFineJar != null)
                classpath.Insert(0, optiFineJar);

            // The logging option comes from the version's metadata, so an option that the launcher
            // sets itself or refuses is dropped.
            string loggingArgument = await BuildLoggingArgumentAsync(versionJson, jarId);
            if (IsBlockedJvmArgument(loggingArgument))
                loggingArgument = null;

            string javaPath = await FindVersionJavaAsync(versionJson);
            if (string.IsNullOrWhiteSpace(javaPath))
            {
                ShowErrorMessage(StringTable.DirectLaunchJavaMissingText());
                return;
            }

            // The launcher keeps no memory setting, so BuildMemorySettings chooses the heap.
            string arguments = BuildJavaCommandLine(nativeDir, string.Join(Path.PathSeparator.ToString(), classpath), GetStringValue(versionJson, "mainClass"),
                loggingArgument, BuildGameArguments(versionJson, version.Id, assetIndexId, gameDirectory), null, null);
            SetProgress(90, StringTable.DirectLaunchStartingText());
            Process process = Process.Start(new ProcessStartInfo(ResolveLauncherPath(javaPath), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = gameDirectory
            });
            gameProcess = process;
            sessionStartTime = DateTime.UtcNow;
            try
            {
                AppendLauncherLog("[Launch] " + label + " started, pid " + process.Id);
                RunOnUiThread(() => UpdateDiscordPresence(version));
                LaunchDiagnostics diagnostics = new LaunchDiagnostics();
                Task outputPump = PumpStreamAsync(process.StandardOutput, label, StandardOutputName, diagnostics);
                Task errorPump = PumpStreamAsync(process.StandardError, label, StringTable.CachedText3441(), diagnostics);
                // Reports the start as succeeded or failed after its first two seconds.
                await ConfirmProcessStartAsync(process, label);
                await Task.Run(() => process.WaitForExit());
                await Task.WhenAll(outputPump, errorPump);
                AppendLauncherLog("[Launch] " + label + " exited with code " + process.ExitCode);
            }
            finally
            {
                gameProcess = null;
                process.Dispose();
            }
        }

        private LauncherVersionItem FindVanillaVersion(string versionId)
        {
            // An id missing from the list can still be read when it is installed.
            return allLauncherVersions.FirstOrDefault(item => item != null && !item.IsGarleRenClient && !item.IsOptiFine && !item.IsRemoteProfile
                    && string.Equals(item.Id, versionId, StringComparison.OrdinalIgnoreCase))
                ?? new LauncherVersionItem { Id = versionId };
        }

        /// <summary>
        /// The child's values win, its libraries come before the parent's, and its argument lists
        /// follow the parent's.
        /// </summary>
        private Dictionary<string, object> MergeInheritedVersion(Dictionary<string, object> parent, Dictionary<string, object> child)
        {
            Dictionary<string, object> merged = new Dictionary<string, object>(parent);
            foreach (KeyValuePair<string, object> entry in child)
                merged[entry.Key] = entry.Value;
            merged["libraries"] = ToObjectList(GetValueOrNull(child, "libraries")).Concat(ToObjectList(GetValueOrNull(parent, "libraries"))).ToList();
            Dictionary<string, object> arguments = new Dictionary<string, object>(AsDictionary(GetValueOrNull(parent, "arguments")));
            foreach (KeyValuePair<string, object> entry in AsDictionary(GetValueOrNull(child, "arguments")))
                arguments[entry.Key] = ToObjectList(GetValueOrNull(arguments, entry.Key)).Concat(ToObjectList(entry.Value)).ToList();
            merged["arguments"] = arguments;
            return merged;
        }

        /// <summary>
        /// Brings the profile's mod jars in its game folder up to date; false when one cannot be had.
        /// </summary>
        private async Task<bool> UpdateRemoteModsAsync(List<RemoteProfileFile> mods, string gameDirectory)
        {
            string modsFolder = Path.Combine(gameDirectory, StringTable.CachedText120());
            foreach (RemoteProfileFile mod in mods ?? new List<RemoteProfileFile>())
            {
                string target = CombineWithinFolder(modsFolder, mod.FileName);
                if (!FileMatchesSizeAndHash(target, mod.Size, mod.Sha1)
                    && (!await DownloadFileAsync(mod.Url, target) || !FileMatchesSizeAndHash(target, mod.Size, mod.Sha1)))
                {
                    AppendLauncherLog("[Launch] Mod unavailable: " + mod.FileName);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the ended game's time to the stored play time. Nothing is counted while the game
        /// still runs or when none was started.
        /// </summary>
        private void EndSessionTracking()
        {
            if (gameProcess != null || sessionStartTime == default(DateTime))
                return;

            totalPlayTime += DateTime.UtcNow - sessionStartTime;
            sessionStartTime = default(DateTime);
            lastSessionEndUtc = DateTime.UtcNow;
            SavePlayTime();
        }

        /// <summary>
        /// The address named by the metadata first, then the default repository.
        /// </summary>
        private IEnumerable<string> BuildDownloadUrls(string url, string path)
        {
            string fallback = string.IsNullOrWhiteSpace(path) ? null : defaultMavenRepoUrl + path.Replace('\\', '/');
            return new[] { url, fallback }.Where(candidate => !string.IsNullOrWhiteSpace(candidate)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a library of OptiFine itself, whose Maven name names OptiFine.
        /// </summary>
        private bool ContainsOptifineMarker(Dictionary<string, object> library)
        {
            return GetStringValue(library, "name").IndexOf("optifine", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True for a rule that allows. IsLibraryAllowed starts from "refused" when any rule of the
        /// list allows, and from "allowed" when all of them refuse.
        /// </summary>
        private bool IsAllowRule(object rule)
        {
            return string.Equals(GetStringValue(AsDictionary(rule), StringTable.CachedText1363()), StringTable.CachedText3577(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The version's javaVersion.majorVersion; without one, the major that its component names.
        /// </summary>
        private int GetRequiredJavaMajor(Dictionary<string, object> versionJson)
        {
            Dictionary<string, object> javaVersion = AsDictionary(GetValueOrNull(versionJson, "javaVersion"));
            long major = GetLongValue(javaVersion, "majorVersion");
            return major > 0 ? (int)major : ParseJavaMajorVersion(GetStringValue(javaVersion, "component"));
        }

        private string GetPreferredJavaComponent(Dictionary<string, object> versionJson)
        {
            return GetStringValue(AsDictionary(GetValueOrNull(versionJson, "javaVersion")), "component");
        }

        /// <summary>
        /// The runtime components to try in order: the one the version names, then for Java 8 the
        /// legacy runtime that the launcher's own client uses.
        /// </summary>
        private IEnumerable<string> GetJavaRuntimeComponents(int requiredMajor, string preferredComponent)
        {
            List<string> components = new List<string>();
            if (!string.IsNullOrWhiteSpace(preferredComponent))
                components.Add(preferredComponent.Trim());
            if (requiredMajor <= GarleRenClientJavaMajor && !components.Contains(GarleRenClientJavaComponent, StringComparer.OrdinalIgnoreCase))
                components.Add(GarleRenClientJavaComponent);
            return components;
        }

        /// <summary>
        /// True when the executable's PE header names an x64 or ARM64 machine.
        /// </summary>
        private static bool IsJava64Bit(string javaPath)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(javaPath)))
                {
                    reader.BaseStream.Position = 0x3C;
                    // The machine field follows the 4-byte "PE\0\0" signature.
                    reader.BaseStream.Position = reader.ReadInt32() + 4;
                    ushort machine = reader.ReadUInt16();
                    return machine == 0x8664 || machine == 0xAA64;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A complete runtime has its release file and a filled lib folder beside bin; a download
        /// that stopped part way has not.
        /// </summary>
        private static bool IsJavaHomeValid(string javaHome)
        {
            try
            {
                string libFolder = Path.Combine(javaHome, "lib");
                return File.Exists(Path.Combine(javaHome, StringTable.CachedText3255())) && Directory.Exists(libFolder) && Directory.EnumerateFileSystemEntries(libFolder).Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The Java executables named by hand (the portable entries, a folder or an executable each)
        /// and those on PATH, each once.
        /// </summary>
        private IEnumerable<string> EnumerateManualJavaInstalls()
        {
            List<string> found = new List<string>();
            foreach (string candidate in ExplicitPortableJavaCandidates())
            {
                try
                {
                    // A relative entry such as "internal" names a folder beside the launcher.
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, candidate.Trim().Trim('"'));
                    if (Directory.Exists(path))
                        path = Path.Combine(path, StringTable.JavaBinFolder(), StringTable.JavaExecutableName());
                    if (File.Exists(path))
                        found.Add(Path.GetFullPath(path));
                }
                catch
                {
                }
            }

            found.AddRange(EnumeratePathJavaCandidates());
            return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The heap sizes in MiB: memorySetting gives the maximum and memoryProfile the initial size.
        /// A blank or unusable value is chosen here: the maximum as for the launcher's own client
        /// (half the machine's memory within 1-4 GiB), the initial size 512 MiB and never above it.
        /// </summary>
        private JavaHeapSettings BuildMemorySettings(string memorySetting, string memoryProfile)
        {
            int maximum;
            int initial;
            if (!int.TryParse(memorySetting, out maximum) || maximum < 512 || maximum > 16384)
                maximum = (int)Math.Max(1024L, Math.Min(4096L, GetTotalRamMb() / 2));
            if (!int.TryParse(memoryProfile, out initial) || initial <= 0 || initial > maximum)
                initial = Math.Min(512, maximum);
            return new JavaHeapSettings { MaximumHeap = maximum, InitialHeap = initial };
        }

        private void ReadProcessOutputLines(StreamReader reader, string label, string stream, LaunchDiagnostics diagnostics)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    HandleProcessOutput(label, stream, line, diagnostics);
            }
            catch (Exception ex)
            {
                AppendLauncherLog(label + StringTable.CachedText3440() + ex.Message);
            }
        }

        private void OnOutputDataReceived(string label, LaunchDiagnostics diagnostics, DataReceivedEventArgs e)
        {
            HandleProcessOutput(label, StandardOutputName, e.Data, diagnostics);
        }

        private void OnErrorDataReceived(string label, LaunchDiagnostics diagnostics, DataReceivedEventArgs e)
        {
            HandleProcessOutput(label, StringTable.CachedText3441(), e.Data, diagnostics);
        }

        /// <summary>
        /// A line that starts a new log record, and so ends a chat block: a "[hh:mm:ss]" line or a
        /// line of log4j's XML event layout.
        /// </summary>
        private static bool StartsLogRecord(string line)
        {
            return Regex.IsMatch(line ?? string.Empty, @"^\s*(</?log4j:Event|\[\d{2}:\d{2}:\d{2}\])");
        }
    }
}
