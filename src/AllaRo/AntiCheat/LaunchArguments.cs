/*
 * Turns a sealed launch argument file into the settings for starting a JVM client, and accepts it
 * only if every value matches a pinned schema. ReadArgumentFile reads the whole file under a size
 * cap and unseals it with the key. It then fills the fields from "NAME:value" lines and runs the
 * JVM option, client archive and program argument checks in that order. The checks share
 * FindStorageRoot, ResolveLaunchFile, IsUnder and HasReparsePoint to keep referenced paths inside
 * the storage root found above runtimeRoot, or inside runtimeRoot, and to refuse reparse points
 * along the way. Any violation throws, so a returned object has passed every check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarleRen.Coordinator.Protocol;

namespace AntiCheat {
    /// <summary>
    /// Filled partly by the line parser and partly by ValidateJvmOptions and ValidateClientArchive;
    /// instances are only built inside ReadArgumentFile.
    /// </summary>
    internal sealed class LaunchArguments {
        internal string Launcher = string.Empty;
        internal string JvmSha256 = string.Empty;
        internal string ClientJar = string.Empty;
        internal string ClientSha256 = string.Empty;
        /// <summary>
        /// Set by ValidateJvmOptions to the storage root, not to the runtimeRoot argument passed to
        /// ReadArgumentFile.
        /// </summary>
        internal string RuntimeRoot = string.Empty;
        /// <summary>
        /// The per-session directory taken from the -Djava.io.tmpdir option.
        /// </summary>
        internal string SessionRoot = string.Empty;
        internal string JnaLibraryPath = string.Empty;
        /// <summary>
        /// After a successful read this holds 20 entries: the 10 fixed options, the 9 positional
        /// options checked in ValidateJvmOptions, and the class path option appended last.
        /// </summary>
        internal readonly List<string> JvmOptions = new List<string>();
        internal string MainClass = string.Empty;
        /// <summary>
        /// A successful read leaves exactly 18 entries here, as nine name/value pairs.
        /// </summary>
        internal readonly List<string> ProgramArguments = new List<string>();
        /// <summary>
        /// The OPT lines must start with these values, in this exact order and with ordinal
        /// comparison.
        /// </summary>
        private static readonly string[] FixedJvmOptions = new[] {
            "-Xverify:all", "-XX:+DisableAttachMechanism", "-XX:-UsePerfData",
            "-Djdk.attach.allowAttachSelf=false", "-Djava.ext.dirs=", "-Djava.endorsed.dirs=",
            "-XX:+UseConcMarkSweepGC", "-XX:+CMSIncrementalMode", "-XX:-UseAdaptiveSizePolicy",
            "-XX:+DisableExplicitGC"
        };

        /// <summary>
        /// Passing no contract root means the native directory is "natives" under the storage root,
        /// and the JNA boot path is "jna" under the session root.
        /// </summary>
        internal static LaunchArguments Load(string argFilePath, string key, string runtimeRoot) {
            return ReadArgumentFile(argFilePath, key, runtimeRoot, null);
        }

        /// <summary>
        /// With contractRoot set, the native and JNA directories come from AntiCheatLaunchContract
        /// and are confined to that root instead of the storage root.
        /// </summary>
        internal static LaunchArguments ReadArgumentFile(string argFilePath, string key, string runtimeRoot, string contractRoot) {
            var result = new LaunchArguments();
            byte[] data;
            using (var stream = new FileStream(argFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The length is checked against HostConfig.MaxConfigBytes before the buffer is
                // allocated and before the int cast below.
                if (stream.Length > HostConfig.MaxConfigBytes) {
                    throw new InvalidDataException("argfile too large");
                }

                data = new byte[(int)stream.Length];
                int offset = 0;
                // Read may return fewer bytes than asked, so this loops until the buffer is full.
                // A zero read means the file ended early, which throws instead of leaving the tail
                // as zeros.
                while (offset < data.Length) {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0) {
                        throw new EndOfStreamException();
                    }

                    offset += read;
                }
            }

            string content = HostConfig.Unseal(data, key);
            string runtime = null;
            string classPath = null;
            var seenFields = new HashSet<string>(StringComparer.Ordinal);
            // Only '\n' splits lines, and empty lines are skipped; every other line must pass the
            // control character check before it is parsed.
            string[] fileLines = content.Split('\n');
            for (int i = 0; i < fileLines.Length; i++) {
                string text2 = fileLines[i];
                if (string.IsNullOrEmpty(text2)) {
                    continue;
                }

                HostConfig.RequireNoControlChars(text2);
                int colonIndex = text2.IndexOf(':');
                // A result below 1 rejects both a line with no colon (-1) and a line starting with
                // one (0), so every field has a nonempty name.
                if (colonIndex < 1) {
                    throw new InvalidDataException("argfile format invalid");
                }

                string fieldName = text2.Substring(0, colonIndex);
                // OPT and ARG may repeat and build up in file order; every other name may appear
                // once. A repeated unknown name is therefore reported as a duplicate, not as
                // unknown.
                if (fieldName != "OPT" && fieldName != "ARG" && !seenFields.Add(fieldName)) {
                    throw new InvalidDataException("argfile duplicate field");
                }

                // Each substring offset equals its prefix length including the colon, for example
                // 9 for "LAUNCHER:". Only the two hash values are trimmed; other values are kept
                // exactly as written.
                if (text2.StartsWith("LAUNCHER:", StringComparison.Ordinal)) {
                    result.Launcher = text2.Substring(9);
                }
                else if (text2.StartsWith("JVMSHA256:", StringComparison.Ordinal)) {
                    result.JvmSha256 = text2.Substring(10).Trim();
                }
                else if (text2.StartsWith("CLIENT:", StringComparison.Ordinal)) {
                    result.ClientJar = text2.Substring(7);
                }
                else if (text2.StartsWith("CLIENTSHA256:", StringComparison.Ordinal)) {
                    result.ClientSha256 = text2.Substring(13).Trim();
                }
                else if (text2.StartsWith("OPT:", StringComparison.Ordinal)) {
                    result.JvmOptions.Add(text2.Substring(4));
                }
                else if (text2.StartsWith("CP:", StringComparison.Ordinal)) {
                    // The class path is held back from JvmOptions until validation is done, so the
                    // positional indexes in ValidateJvmOptions count only OPT lines.
                    classPath = text2.Substring(3);
                }
                else if (text2.StartsWith("MAIN:", StringComparison.Ordinal)) {
                    result.MainClass = text2.Substring(5);
                }
                else if (text2.StartsWith("ARG:", StringComparison.Ordinal)) {
                    result.ProgramArguments.Add(text2.Substring(4));
                }
                else if (text2.StartsWith("RUNTIME:", StringComparison.Ordinal)) {
                    // RUNTIME is used only for the comparison below and is not stored.
                    runtime = text2.Substring(8);
                }
                else {
                    throw new InvalidDataException("argfile unknown field");
                }
            }

            // The paths are compared as full paths, ignoring case and trailing backslashes, so
            // "C:\x\rt\" and "c:\X\rt" match.
            if (result.JvmOptions.Count == 0 || result.MainClass != "com.garleren.secure.SecureBootstrap" ||
                !HostConfig.IsHexKey(result.JvmSha256) || !HostConfig.IsHexKey(result.ClientSha256) ||
                string.IsNullOrWhiteSpace(result.ClientJar) || string.IsNullOrWhiteSpace(classPath) ||
                string.IsNullOrWhiteSpace(result.Launcher) || string.IsNullOrWhiteSpace(runtime) ||
                !string.Equals(Path.GetFullPath(runtime).TrimEnd('\\'), Path.GetFullPath(runtimeRoot).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("argfile required fields/runtime invalid");
            }

            // Appending the class path before this call would break the exact count of 19 that
            // ValidateJvmOptions requires.
            ValidateJvmOptions(result, classPath, runtimeRoot, contractRoot);
            ValidateClientArchive(result, runtimeRoot);
            ValidateProgramArguments(result.ProgramArguments, runtimeRoot);
            // The class path is passed as a system property rather than as a separate command-line
            // switch.
            result.JvmOptions.Add("-Djava.class.path=" + classPath);
            return result;
        }

        /// <summary>
        /// The client jar must be a file in assets\objects under the storage root, inside a
        /// subdirectory whose name passes IsLowerHex at length 2. The file name itself must pass it
        /// at length 40. On success ClientJar is replaced by the resolved full path.
        /// </summary>
        private static void ValidateClientArchive(LaunchArguments arguments, string runtimeRoot) {
            string storageRoot = FindStorageRoot(runtimeRoot);
            if (storageRoot == null) {
                throw new InvalidDataException("client archive root invalid");
            }

            string clientPath = ResolveLaunchFile(arguments.ClientJar, storageRoot, runtimeRoot);
            string directoryName = Path.GetDirectoryName(clientPath);
            string fullPath = Path.GetFullPath(Path.Combine(storageRoot, "assets", "objects"));
            // directoryName is null only when the resolved path is a filesystem root.
            if (directoryName == null ||
                !string.Equals(Path.GetDirectoryName(directoryName), fullPath, StringComparison.OrdinalIgnoreCase) ||
                !CustodySession.IsLowerHex(Path.GetFileName(directoryName), 2) || !CustodySession.IsLowerHex(Path.GetFileName(clientPath), 40)) {
                throw new InvalidDataException("client archive path invalid");
            }

            arguments.ClientJar = clientPath;
        }

        /// <summary>
        /// Names sit at even indexes and values at odd ones, so pair i puts its name at 2i and its
        /// value at 2i+1.
        /// </summary>
        private static void ValidateProgramArguments(List<string> arguments, string runtimeRoot) {
            string[] names = new[] {
                "--username", "--version", "--accessToken", "--gameDir", "--assetsDir",
                "--assetIndex", "--userProperties", "--server", "--port"
            };
            // The list must hold exactly 9 × 2 = 18 entries.
            if (arguments == null || arguments.Count != names.Length * 2) {
                throw new InvalidDataException("program argument schema invalid");
            }

            for (int i = 0; i < names.Length; i++) {
                if (!string.Equals(arguments[i * 2], names[i], StringComparison.Ordinal)) {
                    throw new InvalidDataException("program argument order invalid");
                }

                // Every value must pass the control character check before any value is compared.
                HostConfig.RequireNoControlChars(arguments[i * 2 + 1]);
            }

            string storageRoot = FindStorageRoot(runtimeRoot);
            // Values are read at odd indexes. Index 1 is the user name, 3 and 11 are "1.8.9", 5 is
            // "0", 7 must equal the storage root, 9 must equal its assets folder, 13 is "{}", 15
            // is the server host (case-insensitive) and 17 is the port.
            if (storageRoot == null || !IsValidUserName(arguments[1]) || !string.Equals(arguments[3], "1.8.9", StringComparison.Ordinal) ||
                !string.Equals(arguments[5], "0", StringComparison.Ordinal) || !PathsEqual(arguments[7], storageRoot) ||
                !PathsEqual(arguments[9], Path.Combine(storageRoot, "assets")) || !string.Equals(arguments[11], "1.8.9", StringComparison.Ordinal) ||
                !string.Equals(arguments[13], "{}", StringComparison.Ordinal) ||
                !string.Equals(arguments[15], "play.server.example", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(arguments[17], "25565", StringComparison.Ordinal)) {
                throw new InvalidDataException("program argument value invalid");
            }
        }

        /// <summary>
        /// Both sides are made into full paths without a trailing separator and compared ignoring
        /// case. A path that GetFullPath rejects gives false instead of an exception.
        /// </summary>
        private static bool PathsEqual(string first, string second) {
            try {
                return Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Accepts 1 to 16 characters, each an ASCII letter, an ASCII digit or an underscore.
        /// </summary>
        private static bool IsValidUserName(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 16) {
                return false;
            }

            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_') {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expected layout: indexes 0–9 are the fixed options, 10 is -javaagent, 11 is -Xmx, 12 is
        /// -Xms, 13 is the library path, 14 is tmpdir, 15 and 16 are the JNA boot path and name,
        /// and 17 and 18 are the two exact JNA flags.
        /// </summary>
        private static void ValidateJvmOptions(LaunchArguments arguments, string classPath, string runtimeRoot, string contractRoot) {
            string contractRootPath = (contractRoot == null) ? null : Path.GetFullPath(contractRoot).TrimEnd(Path.DirectorySeparatorChar);
            List<string> list = arguments.JvmOptions;
            // The count must be exactly 10 + 9 = 19 at this point, which is why the class path is
            // appended only after this method returns.
            if (list == null || list.Count != FixedJvmOptions.Length + 9) {
                throw new InvalidDataException("JVM option schema invalid");
            }

            for (int i = 0; i < FixedJvmOptions.Length; i++) {
                if (!string.Equals(list[i], FixedJvmOptions[i], StringComparison.Ordinal)) {
                    throw new InvalidDataException("JVM fixed option invalid");
                }
            }

            string storageRoot = FindStorageRoot(runtimeRoot);
            if (storageRoot == null) {
                throw new InvalidDataException("runtime root is outside GarleRen storage");
            }

            // runtimeRoot must sit in java-runtimes under the storage root. If runtimeRoot were
            // itself the storage root, this check would fail.
            if (!IsUnder(runtimeRoot, Path.Combine(storageRoot, "java-runtimes"))) {
                throw new InvalidDataException("runtime root is outside GarleRen storage");
            }

            int positionalStart = FixedJvmOptions.Length;
            string agentOption = list[positionalStart];
            if (!agentOption.StartsWith("-javaagent:", StringComparison.Ordinal)) {
                throw new InvalidDataException("secure loader option missing");
            }

            // The agent jar must resolve to a file directly inside "secure" under the storage
            // root, with a 48-character name that passes IsLowerHex.
            string agentPath = ResolveLaunchFile(agentOption.Substring("-javaagent:".Length), storageRoot, runtimeRoot);
            string path = Path.Combine(storageRoot, "secure");
            if (!string.Equals(Path.GetDirectoryName(agentPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) ||
                !CustodySession.IsLowerHex(Path.GetFileName(agentPath), 48)) {
                throw new InvalidDataException("secure loader path invalid");
            }

            // For example, -Xmx2G (2147483648 bytes) with -Xms512M (536870912) passes. Swapping
            // the two values fails because the minimum would exceed the maximum.
            if (!TryParseHeapSize(list[positionalStart + 1], "-Xmx", out var maxHeap) || !TryParseHeapSize(list[positionalStart + 2], "-Xms", out var minHeap) || minHeap > maxHeap) {
                throw new InvalidDataException("heap option invalid");
            }

            string libraryPathOption = list[positionalStart + 3];
            if (!libraryPathOption.StartsWith("-Djava.library.path=", StringComparison.Ordinal)) {
                throw new InvalidDataException("native path option missing");
            }

            string fullPath = Path.GetFullPath(libraryPathOption.Substring("-Djava.library.path=".Length));
            // The library path must equal the chosen native directory, must exist, and must have
            // no reparse point up to the contract root, or up to the storage root when there is
            // none.
            string nativeDirectory = (contractRootPath == null) ? Path.Combine(storageRoot, "natives") : AntiCheatLaunchContract.NativeDirectory(contractRootPath);
            if (!string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), nativeDirectory.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase) || !Directory.Exists(fullPath) || HasReparsePoint(fullPath, contractRootPath ?? storageRoot)) {
                throw new InvalidDataException("native path invalid");
            }

            string tmpDirOption = list[positionalStart + 4];
            string jnaPathOption = list[positionalStart + 5];
            string jnaNameOption = list[positionalStart + 6];
            // Three of these options have prefixes whose values are checked below; the last two
            // must match exactly.
            if (!tmpDirOption.StartsWith("-Djava.io.tmpdir=", StringComparison.Ordinal) ||
                !jnaPathOption.StartsWith("-Djna.boot.library.path=", StringComparison.Ordinal) ||
                !jnaNameOption.StartsWith("-Djna.boot.library.name=", StringComparison.Ordinal) ||
                !string.Equals(list[positionalStart + 7], "-Djna.nosys=true", StringComparison.Ordinal) ||
                !string.Equals(list[positionalStart + 8], "-Djna.nounpack=true", StringComparison.Ordinal)) {
                throw new InvalidDataException("pinned JNA option schema invalid");
            }

            // The session root must be an existing directory directly inside "secure" under the
            // storage root, with a 48-character name that passes IsLowerHex.
            string sessionRoot = Path.GetFullPath(tmpDirOption.Substring("-Djava.io.tmpdir=".Length)).TrimEnd(Path.DirectorySeparatorChar);
            string secureDirectory = Path.GetFullPath(Path.Combine(storageRoot, "secure"));
            if (!string.Equals(Path.GetDirectoryName(sessionRoot), secureDirectory, StringComparison.OrdinalIgnoreCase) ||
                !CustodySession.IsLowerHex(Path.GetFileName(sessionRoot), 48) || !Directory.Exists(sessionRoot) || HasReparsePoint(sessionRoot, storageRoot)) {
                throw new InvalidDataException("JNA session root invalid");
            }

            string jnaBootPath = Path.GetFullPath(jnaPathOption.Substring("-Djna.boot.library.path=".Length)).TrimEnd(Path.DirectorySeparatorChar);
            // With no contract, JNA loads from "jna" under the session root; with a contract, it
            // shares the native directory checked above.
            string expectedJnaBootPath = (contractRootPath == null) ? Path.Combine(sessionRoot, "jna") : nativeDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(jnaBootPath, expectedJnaBootPath, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(jnaBootPath) || HasReparsePoint(jnaBootPath, contractRootPath ?? storageRoot)) {
                throw new InvalidDataException("JNA boot library path invalid");
            }

            string jnaLibraryName = jnaNameOption.Substring("-Djna.boot.library.name=".Length);
            // A name is "jna" followed by 20 digits; with a contract root, only the one fixed name
            // is allowed.
            if (!IsJnaLibraryName(jnaLibraryName) || (contractRootPath != null && !string.Equals(jnaLibraryName, "jna00000000000000000000", StringComparison.Ordinal))) {
                throw new InvalidDataException("JNA boot library name invalid");
            }

            // Without a contract, ResolveLaunchFile checks existence and confinement and walks for
            // reparse points. With one, the path is only normalized here, and the next check
            // covers the same points against the contract root.
            string jnaLibraryPath = (contractRootPath == null) ? ResolveLaunchFile(Path.Combine(jnaBootPath, jnaLibraryName + ".dll"), storageRoot, runtimeRoot)
                : Path.GetFullPath(Path.Combine(jnaBootPath, jnaLibraryName + ".dll"));
            if (contractRootPath != null &&
                (!File.Exists(jnaLibraryPath) || (File.GetAttributes(jnaLibraryPath) & FileAttributes.Directory) != 0 || HasReparsePoint(jnaLibraryPath, contractRootPath))) {
                throw new InvalidDataException("launch file path invalid");
            }

            // These fields are written only after every option check above has passed.
            arguments.RuntimeRoot = storageRoot;
            arguments.SessionRoot = sessionRoot;
            arguments.JnaLibraryPath = jnaLibraryPath;
            // Entries are split on the platform path separator, which is ';' on Windows, and there
            // must be between 2 and 4096 of them.
            string[] classPathEntries = classPath.Split(Path.PathSeparator);
            if (classPathEntries.Length < 2 || classPathEntries.Length > 4096) {
                throw new InvalidDataException("classpath entry count invalid");
            }

            // Duplicates are found on resolved full paths, ignoring case, so "C:\a\x.jar" and
            // "c:\A\X.JAR" count as the same entry.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string libsDirectory = Path.GetFullPath(Path.Combine(storageRoot, "libs"));
            string extDirectory = Path.GetFullPath(Path.Combine(runtimeRoot, "lib", "ext"));
            for (int j = 0; j < classPathEntries.Length; j++) {
                string classPathEntry = ResolveLaunchFile(classPathEntries[j], storageRoot, runtimeRoot);
                if (!seen.Add(classPathEntry)) {
                    throw new InvalidDataException("duplicate classpath entry");
                }

                // The first entry must be the same file as the -javaagent jar.
                if (j == 0 && !string.Equals(classPathEntry, agentPath, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("secure loader must lead classpath");
                }

                // Every later entry must be a .jar whose immediate parent is "libs" under the
                // storage root or lib\ext under runtimeRoot; jars in their subfolders are
                // rejected.
                if (j > 0) {
                    string directoryName = Path.GetDirectoryName(classPathEntry);
                    bool inLibs = string.Equals(directoryName, libsDirectory, StringComparison.OrdinalIgnoreCase);
                    bool inExt = string.Equals(directoryName, extDirectory, StringComparison.OrdinalIgnoreCase);
                    if ((!inLibs && !inExt) || !string.Equals(Path.GetExtension(classPathEntry), ".jar", StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("classpath entry is outside verified library snapshots");
                    }
                }
            }
        }

        /// <summary>
        /// This returns the nearest ancestor, or the path itself, named ".garleren", without a
        /// trailing separator. It returns null when there is none or when the path cannot be
        /// resolved.
        /// </summary>
        private static string FindStorageRoot(string path) {
            try {
                for (DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetFullPath(path)); directoryInfo != null;
                     directoryInfo = directoryInfo.Parent) {
                    // Names match in any casing. The loop ends at the filesystem root, where
                    // Parent is null.
                    if (string.Equals(directoryInfo.Name, ".garleren", StringComparison.OrdinalIgnoreCase)) {
                        return directoryInfo.FullName.TrimEnd(Path.DirectorySeparatorChar);
                    }
                }
            }
            catch {
            }

            return null;
        }

        /// <summary>
        /// The path must be rooted, must exist as a file rather than a directory, and must lie
        /// under the storage root or runtimeRoot. The full path is returned so that callers compare
        /// normalized strings.
        /// </summary>
        private static string ResolveLaunchFile(string path, string storageRoot, string runtimeRoot) {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) {
                throw new InvalidDataException("relative or empty launch path");
            }

            string fullPath = Path.GetFullPath(path);
            bool underStorage = IsUnder(fullPath, storageRoot);
            bool underRuntime = IsUnder(fullPath, runtimeRoot);
            // When a path lies under both roots, the storage root is used as the boundary for the
            // reparse point walk.
            string boundary = underStorage ? storageRoot : runtimeRoot;
            if ((!underStorage && !underRuntime) || !File.Exists(fullPath) ||
                (File.GetAttributes(fullPath) & FileAttributes.Directory) != 0 || HasReparsePoint(fullPath, boundary)) {
                throw new InvalidDataException("launch file path invalid");
            }

            return fullPath;
        }

        /// <summary>
        /// The separator is appended before StartsWith so that sibling prefixes don't match: root
        /// C:\a accepts C:\a\b but not C:\ab. An exception gives false.
        /// </summary>
        private static bool IsUnder(string path, string root) {
            try {
                string text = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                string text2 = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                return text.Equals(text2, StringComparison.OrdinalIgnoreCase) ||
                       text.StartsWith(text2 + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Checks the attributes of the path and of each parent up to and including root. It
        /// returns true on any reparse point, on reaching the top without meeting root, or on any
        /// exception such as a missing path, so every doubtful case counts as a failure.
        /// </summary>
        private static bool HasReparsePoint(string path, string root) {
            try {
                string text = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                string text2 = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                while (true) {
                    if ((File.GetAttributes(text2) & FileAttributes.ReparsePoint) != 0) {
                        return true;
                    }

                    if (text2.Equals(text, StringComparison.OrdinalIgnoreCase)) {
                        return false;
                    }

                    string directoryName = Path.GetDirectoryName(text2);
                    // GetDirectoryName returns null at a drive root, which ends the walk without
                    // the boundary having been met.
                    if (string.IsNullOrEmpty(directoryName) || directoryName.Equals(text2, StringComparison.OrdinalIgnoreCase)) {
                        break;
                    }

                    text2 = directoryName.TrimEnd(Path.DirectorySeparatorChar);
                }

                return true;
            }
            catch {
                return true;
            }
        }

        /// <summary>
        /// A valid name is 23 characters: "jna" followed by 20 ASCII digits.
        /// </summary>
        private static bool IsJnaLibraryName(string value) {
            if (value == null || value.Length != 23 || !value.StartsWith("jna", StringComparison.Ordinal)) {
                return false;
            }

            for (int i = 3; i < value.Length; i++) {
                if (value[i] < '0' || value[i] > '9') {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The option must be the prefix, a positive integer up to 65536, and a unit of uppercase M
        /// or G. The bytes are value × 1048576 or value × 1073741824 and must be at least
        /// 268435456. For example, "-Xmx4G" gives 4294967296 and passes, while "-Xms128M" gives
        /// 134217728 and fails.
        /// </summary>
        private static bool TryParseHeapSize(string option, string prefix, out long bytes) {
            bytes = 0L;
            // The length test requires at least one character between the prefix and the unit
            // letter.
            if (option == null || !option.StartsWith(prefix, StringComparison.Ordinal) || option.Length <= prefix.Length + 1) {
                return false;
            }

            // The text between the prefix and the final unit character is the number to parse.
            string text = option.Substring(prefix.Length, option.Length - prefix.Length - 1);
            char c = option[option.Length - 1];
            if ((c != 'M' && c != 'G') || !long.TryParse(text, out var result) || result <= 0 || result > 65536L) {
                return false;
            }

            long num = (c == 'G') ? 1073741824L : 1048576L;
            try {
                bytes = checked(result * num);
            }
            catch (OverflowException) {
                return false;
            }

            return bytes >= 268435456L;
        }
    }
}
