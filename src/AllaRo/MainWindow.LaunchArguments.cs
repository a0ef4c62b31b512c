using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using App.Strings;
using Integrity;
using Launcher;

namespace AllaRo
{
	public partial class MainWindow : Window
	{
		private static readonly TimeSpan RepeatedLogThrottleWindow = TimeSpan.FromSeconds(30.0);

		private static readonly object LauncherLogLock = new object();

		private static readonly Dictionary<string, LogThrottleState> SuppressedLogStates = new Dictionary<string, LogThrottleState>(StringComparer.Ordinal);

		private static readonly NewsSource[] NewsSources = new NewsSource[4]
		{
			new NewsSource(StringTable.CachedText3603(), StringTable.CachedText3604()),
			new NewsSource(StringTable.CachedText3605(), StringTable.CachedText3606()),
			new NewsSource(StringTable.CachedText3607(), StringTable.CachedText3608()),
			new NewsSource(StringTable.CachedText3306(), StringTable.CachedText3609())
		};

		private static readonly string[] JavaRuntimeManifestUrls = new string[2]
		{
			StringTable.CachedText3610(),
			StringTable.CachedText3611()
		};

		private static readonly string[] MojangVersionManifestUrls = new string[2]
		{
			StringTable.CachedText3612(),
			StringTable.CachedText3613()
		};

		/// <summary>
		/// A blank argument counts as blocked. Other arguments are trimmed and matched by prefix
		/// ignoring case, except one value that must match exactly.
		/// </summary>
		private bool IsBlockedJvmArgument(string argument)
		{
			if (string.IsNullOrWhiteSpace(argument))
			{
				return true;
			}
			string text = argument.Trim();
			return text.StartsWith(StringTable.CachedText3532(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText3533(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText3534(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText3535(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText3538(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText3539(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText1625(), StringComparison.OrdinalIgnoreCase) || text.StartsWith(StringTable.CachedText1626(), StringComparison.OrdinalIgnoreCase) || text.Equals(StringTable.CachedText3531(), StringComparison.OrdinalIgnoreCase);
		}

		private string BuildJavaCommandLine(string nativesPath, string classpath, string mainClass, string extraJvmArgument, string gameArguments, string memorySetting, string memoryProfile)
		{
			JavaHeapSettings heap = BuildMemorySettings(memorySetting, memoryProfile);
			// The extra JVM argument goes before the classpath, with only its value after the
			// first '=' quoted.
			string text = (string.IsNullOrWhiteSpace(extraJvmArgument) ? string.Empty : QuoteKeyValueArgument(extraJvmArgument) + StringTable.CachedText84());
			return StringTable.CachedText1625() + heap.MaximumHeap + StringTable.CachedText3540() + heap.InitialHeap + StringTable.CachedText3541() + WrapInQuotes(nativesPath) + StringTable.CachedText84() + QuoteKeyValueArgument(StringTable.CachedText3536()) + StringTable.CachedText3542() + text + StringTable.CachedText3543() + WrapInQuotes(classpath) + StringTable.CachedText84() + mainClass + StringTable.CachedText84() + gameArguments;
		}

		private string BuildLaunchArguments(Dictionary<string, object> versionJson, string versionName, string assetIndex)
		{
			return BuildGameArguments(versionJson, versionName, assetIndex, launcherFolder);
		}

		private string BuildGameArguments(Dictionary<string, object> versionJson, string versionName, string assetIndex, string gameDirectory)
		{
			// Placeholders are filled by plain text replacement, one key after another. A value
			// that contains another key can be replaced again by a later pass.
			Dictionary<string, string> replacements = new Dictionary<string, string>
			{
				[StringTable.CachedText3544()] = username,
				[StringTable.CachedText3545()] = versionName,
				[StringTable.CachedText3546()] = (string.IsNullOrWhiteSpace(gameDirectory) ? launcherFolder : gameDirectory),
				[StringTable.CachedText3547()] = assetsFolder,
				[StringTable.CachedText3548()] = assetIndex,
				[StringTable.CachedText3549()] = CreateNameBasedGuid(username),
				[StringTable.CachedText3550()] = StringTable.CachedText1755(),
				[StringTable.CachedText3551()] = StringTable.CachedText1755(),
				[StringTable.CachedText3552()] = StringTable.CachedText1755(),
				[StringTable.CachedText3553()] = StringTable.CachedText3554(),
				[StringTable.CachedText3555()] = GetStringValue(versionJson, StringTable.CachedText3230()),
				[StringTable.CachedText3556()] = StringTable.CachedText3557(),
				[StringTable.CachedText3558()] = StringTable.CachedText3559(),
				[StringTable.CachedText3560()] = StringTable.CachedText3561(),
				[StringTable.CachedText3562()] = StringTable.CachedText1755(),
				[StringTable.CachedText3563()] = StringTable.CachedText1755(),
				[StringTable.CachedText3564()] = StringTable.CachedText1755(),
				[StringTable.CachedText3565()] = StringTable.CachedText1755()
			};
			List<string> list = new List<string>();
			Dictionary<string, object> argumentsSection = AsDictionary(GetValueOrNull(versionJson, StringTable.CachedText3525()));
			List<object> gameEntries = ToObjectList(GetValueOrNull(argumentsSection, StringTable.CachedText1324()));
			// The structured list in the arguments section wins. The space-separated string is
			// used only when that list is empty.
			if (gameEntries.Count > 0)
			{
				foreach (object item in gameEntries)
				{
					AppendArgumentValue(list, item, replacements);
				}
			}
			else
			{
				// Empty pieces are dropped, so runs of spaces do not produce empty arguments.
				string[] tokens = GetStringValue(versionJson, StringTable.CachedText3566()).Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string token in tokens)
				{
					list.Add(QuoteArgumentIfNeeded(ApplyReplacements(token, replacements)));
				}
			}
			return string.Join(StringTable.CachedText84(), list);
		}

		/// <summary>
		/// A plain string is one argument. An object counts only when its rules allow it, and its
		/// value may be one string or a list; non-strings and blanks in the list are skipped.
		/// </summary>
		private void AppendArgumentValue(List<string> arguments, object value, Dictionary<string, string> replacements)
		{
			if (value is string text)
			{
				AddSanitizedArgument(arguments, ApplyReplacements(text, replacements));
				return;
			}
			Dictionary<string, object> entry = AsDictionary(value);
			if (IsLibraryAllowed(GetValueOrNull(entry, StringTable.CachedText3567())))
			{
				object entryValue = GetValueOrNull(entry, StringTable.CachedText3568());
				if (entryValue is string single)
				{
					AddSanitizedArgument(arguments, ApplyReplacements(single, replacements));
					return;
				}
				foreach (object item in ToObjectList(entryValue))
				{
					if (item is string part && !string.IsNullOrWhiteSpace(part))
					{
						AddSanitizedArgument(arguments, ApplyReplacements(part, replacements));
					}
				}
			}
		}

		private void AddSanitizedArgument(List<string> arguments, string argument)
		{
			// An unsafe argument is logged and left out, and building continues without it.
			if (PathSafety.IsUnsafe(argument))
			{
				AppendLauncherLog(StringTable.CachedText3569());
			}
			else
			{
				arguments.Add(QuoteArgumentIfNeeded(argument));
			}
		}

		private string ApplyReplacements(string template, Dictionary<string, string> replacements)
		{
			if (template == null)
			{
				return string.Empty;
			}
			string text = template;
			foreach (KeyValuePair<string, string> item in replacements)
			{
				// A null value replaces its key with nothing.
				text = text.Replace(item.Key, item.Value ?? string.Empty);
			}
			return text;
		}

		/// <summary>
		/// An empty argument gets a fixed substitute. Arguments starting with the CachedText1623
		/// prefix, or with no space, tab or ';', pass through unquoted.
		/// </summary>
		private string QuoteArgumentIfNeeded(string argument)
		{
			if (string.IsNullOrEmpty(argument))
			{
				return StringTable.CachedText3570();
			}
			if (argument.StartsWith(StringTable.CachedText1623(), StringComparison.Ordinal))
			{
				return argument;
			}
			if (argument.IndexOfAny(new char[3] { ' ', '\t', ';' }) < 0)
			{
				return argument;
			}
			return WrapInQuotes(argument);
		}

		private string WrapInQuotes(string value)
		{
			return StringTable.CachedText86() + (value ?? string.Empty).Replace(StringTable.CachedText86(), StringTable.CachedText2526()) + StringTable.CachedText86();
		}

		private string QuoteKeyValueArgument(string argument)
		{
			if (string.IsNullOrWhiteSpace(argument))
			{
				return string.Empty;
			}
			// The key and '=' stay bare and only the rest is quoted. This applies only when '=' is
			// neither the first nor the last character.
			int separator = argument.IndexOf('=');
			if (separator > 0 && separator < argument.Length - 1)
			{
				string text = argument.Substring(0, separator + 1);
				string value = argument.Substring(separator + 1);
				return text + WrapInQuotes(value);
			}
			return QuoteArgumentIfNeeded(argument);
		}

		/// <summary>
		/// Builds a name-based GUID from MD5 over a fixed prefix plus the name, so the same name
		/// always gives the same GUID.
		/// </summary>
		private string CreateNameBasedGuid(string name)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] bytes = Encoding.UTF8.GetBytes(StringTable.CachedText3571() + name);
				byte[] hash = md5.ComputeHash(bytes);
				// Forces the version nibble to 3, the MD5 name-based version.
				hash[6] = (byte)((hash[6] & 0xF) | 0x30);
				// Sets the top two bits of byte 8 to 10, the RFC 4122 variant.
				hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
				// Guid(byte[]) reads its first three fields little-endian, so they are reversed to
				// keep the big-endian (RFC 4122) order in which the version bits were set.
				Array.Reverse(hash, 0, 4);
				Array.Reverse(hash, 4, 2);
				Array.Reverse(hash, 6, 2);
				Guid guid = new Guid(hash);
				return guid.ToString(StringTable.CachedText5());
			}
		}

		private string GetNativesClassifier(Dictionary<string, object> library)
		{
			Dictionary<string, object> natives = AsDictionary(GetValueOrNull(library, StringTable.CachedText3160()));
			string text = GetStringValue(natives, StringTable.CachedText685());
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			// A placeholder in the classifier is filled with one of two values depending on
			// whether the OS is 64-bit.
			return text.Replace(StringTable.CachedText3572(), Environment.Is64BitOperatingSystem ? StringTable.CachedText530() : StringTable.CachedText529());
		}

		private string MavenCoordinateToPath(string coordinate, string classifier)
		{
			if (string.IsNullOrWhiteSpace(coordinate))
			{
				return null;
			}
			string[] parts = coordinate.Split(new char[1] { ':' });
			// Needs at least group:artifact:version. Any fourth part is ignored, because the
			// classifier comes from the parameter.
			if (parts.Length < 3)
			{
				return null;
			}
			// Dots in the group become path levels, so "a.b" becomes "a/b".
			string group = parts[0].Replace('.', '/');
			string artifact = parts[1];
			string version = parts[2];
			string fileName = (string.IsNullOrWhiteSpace(classifier) ? (artifact + StringTable.CachedText179() + version + StringTable.CachedText166()) : (artifact + StringTable.CachedText179() + version + StringTable.CachedText179() + classifier + StringTable.CachedText166()));
			return group + StringTable.CachedText158() + artifact + StringTable.CachedText158() + version + StringTable.CachedText158() + fileName;
		}

		private void ExtractNativeArchive(string archivePath, string targetDirectory, Dictionary<string, object> library)
		{
			try
			{
				ZipEntryFilter filter = new ZipEntryFilter();
				Dictionary<string, object> extract = AsDictionary(GetValueOrNull(library, StringTable.CachedText3573()));
				filter.excludes = ToObjectList(GetValueOrNull(extract, StringTable.CachedText3574())).Select(DelegateCache.Instance.ConvertObjectToString).Where(DelegateCache.Instance.IsNonBlankValue).ToList();
				using (ZipArchive archive = ZipFile.OpenRead(archivePath))
				{
					// 134217728 is 128 MiB and 536870912 is 512 MiB. These and 10000 are passed as
					// the extractor's limits.
					ArchiveExtractor.ExtractArchive(archive, targetDirectory, filter.GetZipEntryFileName, 10000, 134217728L, 536870912L, true);
				}
			}
			catch (Exception ex)
			{
				AppendLauncherLog(StringTable.CachedText3575() + archivePath + StringTable.CachedText3576() + ex.Message);
				// The failure is logged and rethrown, so the caller still sees it.
				throw;
			}
		}

		private bool IsLibraryAllowed(object rules)
		{
			List<object> list = ToObjectList(rules);
			if (list.Count == 0)
			{
				return true;
			}
			// The starting result is true only when no item passes IsAllowRule. Each applicable
			// rule then overwrites it, so the last applicable rule decides.
			bool result = !list.Any(IsAllowRule);
			foreach (object item in list)
			{
				Dictionary<string, object> rule = AsDictionary(item);
				if (IsRuleApplicable(rule))
				{
					result = string.Equals(GetStringValue(rule, StringTable.CachedText1363()), StringTable.CachedText3577(), StringComparison.OrdinalIgnoreCase);
				}
			}
			return result;
		}

		private bool IsRuleApplicable(Dictionary<string, object> rule)
		{
			// A rule carrying a non-empty dictionary under this key never applies.
			if (AsDictionary(GetValueOrNull(rule, StringTable.CachedText3578())).Count > 0)
			{
				return false;
			}
			Dictionary<string, object> os = AsDictionary(GetValueOrNull(rule, StringTable.CachedText3579()));
			// A rule without an OS section applies everywhere.
			if (os.Count == 0)
			{
				return true;
			}
			string osName = GetStringValue(os, StringTable.CachedText37());
			if (!string.IsNullOrWhiteSpace(osName) && !osName.Equals(StringTable.CachedText685(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			string osArch = GetStringValue(os, StringTable.CachedText3580());
			if (!string.IsNullOrWhiteSpace(osArch) && osArch.Equals(StringTable.CachedText605(), StringComparison.OrdinalIgnoreCase) == Environment.Is64BitOperatingSystem)
			{
				return false;
			}
			return true;
		}

		private static object GetValueOrNull(Dictionary<string, object> source, string key)
		{
			if (source == null || key == null)
			{
				return null;
			}
			if (!source.TryGetValue(key, out object value))
			{
				return null;
			}
			return value;
		}

		private static string GetStringValue(Dictionary<string, object> source, string key)
		{
			object value = GetValueOrNull(source, key);
			if (value != null)
			{
				return Convert.ToString(value);
			}
			return string.Empty;
		}

		private long GetLongValue(Dictionary<string, object> source, string key)
		{
			object value = GetValueOrNull(source, key);
			// A missing value and an unparsable value both give 0.
			if (value == null || !long.TryParse(Convert.ToString(value), out var result))
			{
				return 0L;
			}
			return result;
		}

		private Dictionary<string, object> AsDictionary(object value)
		{
			if (value is Dictionary<string, object> result)
			{
				return result;
			}
			// Anything that is not a dictionary gives a new empty one, so lookups can be chained
			// without null checks.
			return new Dictionary<string, object>();
		}

		private List<object> ToObjectList(object value)
		{
			if (value == null)
			{
				return new List<object>();
			}
			if (value is object[] array)
			{
				return array.ToList();
			}
			if (value is List<object> list)
			{
				// An existing List<object> is returned as is, not copied.
				return list;
			}
			if (value is IEnumerable<object> collection)
			{
				return collection.ToList();
			}
			// A single value, including a string, becomes a one-item list.
			return new List<object> { value };
		}

		/// <summary>
		/// Checks run in the order 21, 17, 16. Blank or unrecognised text gives 8.
		/// </summary>
		private static int ParseJavaMajorVersion(string versionText)
		{
			if (string.IsNullOrWhiteSpace(versionText))
			{
				return 8;
			}
			if (versionText.IndexOf(StringTable.CachedText3581(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return 21;
			}
			if (versionText.IndexOf(StringTable.CachedText3582(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return 17;
			}
			if (versionText.IndexOf(StringTable.CachedText3583(), StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return 16;
			}
			return 8;
		}

		private string FindJavaRuntime()
		{
			return FindJavaRuntimeOrDefault(8);
		}

		private string FindJavaRuntimeOrDefault(int requiredMajor)
		{
			return SelectJavaRuntimePath(requiredMajor, true);
		}

		private string SelectJavaRuntimePath(int requiredMajor, bool allowFallback)
		{
			JavaSearchContext context = new JavaSearchContext();
			context.Window = this;
			List<Tuple<int, string>> candidates = new List<Tuple<int, string>>();
			string[] programFilesRoots = new string[2]
			{
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
			};
			foreach (string root in programFilesRoots)
			{
				string javaRoot = Path.Combine(root, StringTable.CachedText3584());
				if (!Directory.Exists(javaRoot))
				{
					continue;
				}
				string[] directories = Directory.GetDirectories(javaRoot);
				foreach (string installDirectory in directories)
				{
					string javaExecutable = Path.Combine(installDirectory, StringTable.CachedText3510(), StringTable.CachedText1567());
					if (File.Exists(javaExecutable))
					{
						candidates.Add(Tuple.Create(ReadJavaVersionFromPath(javaExecutable), javaExecutable));
					}
				}
			}
			string[] knownPaths = new string[2]
			{
				StringTable.CachedText3585(),
				StringTable.CachedText3586()
			};
			foreach (string knownPath in knownPaths)
			{
				if (File.Exists(knownPath))
				{
					candidates.Add(Tuple.Create(ReadJavaVersionFromPath(knownPath), knownPath));
				}
			}
			foreach (string item in EnumerateManualJavaInstalls())
			{
				candidates.Add(Tuple.Create(ReadJavaVersionFromPath(item), item));
			}
			if (candidates.Count == 0)
			{
				if (!allowFallback)
				{
					return null;
				}
				// When no Java is found at all, a fixed fallback value is returned.
				return StringTable.CachedText1569();
			}
			// A requirement of zero or below counts as 8.
			context.required = ((requiredMajor <= 0) ? 8 : requiredMajor);
			// Unknown versions (0) never match, because IsJavaVersionSatisfied rejects them.
			List<Tuple<int, string>> matching = candidates.Where(context.IsRequiredVersion).OrderBy(DelegateCache.Instance.GetTupleKeyOrMax).ToList();
			if (context.required <= 8)
			{
				Tuple<int, string> java8 = matching.FirstOrDefault(DelegateCache.Instance.IsTupleKeyEight);
				if (java8 != null)
				{
					return java8.Item2;
				}
			}
			if (matching.Count > 0)
			{
				return matching[0].Item2;
			}
			if (!allowFallback)
			{
				return null;
			}
			// The last resort is the highest detected version, whatever the requirement.
			return candidates.OrderByDescending(DelegateCache.Instance.GetTupleFirstItem).First().Item2;
		}

		private bool IsJavaVersionSatisfied(int installedMajor, int requiredMajor)
		{
			int required = ((requiredMajor <= 0) ? 8 : requiredMajor);
			if (installedMajor <= 0)
			{
				return false;
			}
			// Requirements up to 8 accept only 8 itself. For example, a requirement of 17 accepts
			// 21, but a requirement of 8 rejects 11.
			if (required <= 8)
			{
				return installedMajor == 8;
			}
			return installedMajor >= required;
		}

		private int ReadJavaVersionFromPath(string javaExecutable)
		{
			try
			{
				// The executable is expected two directory levels below the Java home.
				string javaHome = Path.GetDirectoryName(Path.GetDirectoryName(javaExecutable));
				string releaseFile = Path.Combine(javaHome, StringTable.CachedText3255());
				if (File.Exists(releaseFile))
				{
					string[] lines = File.ReadAllLines(releaseFile);
					foreach (string line in lines)
					{
						Match releaseMatch = Regex.Match(line, StringTable.CachedText3587());
						if (releaseMatch.Success)
						{
							return int.Parse(releaseMatch.Groups[StringTable.CachedText3554()].Value);
						}
						Match legacyMatch = Regex.Match(line, StringTable.CachedText3588());
						if (legacyMatch.Success)
						{
							return int.Parse(legacyMatch.Groups[StringTable.CachedText3589()].Value);
						}
					}
				}
				string folderName = Path.GetFileName(javaHome).ToLowerInvariant();
				Match folderMatch = Regex.Match(folderName, StringTable.CachedText3590());
				if (folderMatch.Success)
				{
					return int.Parse(folderMatch.Groups[1].Value);
				}
				Match legacyFolderMatch = Regex.Match(folderName, StringTable.CachedText3591());
				if (legacyFolderMatch.Success)
				{
					return int.Parse(legacyFolderMatch.Groups[1].Value);
				}
			}
			catch
			{
			}
			// Any failure, including an unparsable number, gives 0, meaning unknown.
			return 0;
		}

		private bool SubmitSecurityReport(string reason, string processHint, string reportPath)
		{
			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Append(StringTable.CachedText3592()).Append(reason ?? StringTable.CachedText3593()).Append('\n');
				stringBuilder.Append(StringTable.CachedText3594()).Append(DateTime.UtcNow.ToString(StringTable.CachedText1321(), CultureInfo.InvariantCulture)).Append('\n');
				stringBuilder.Append(StringTable.CachedText3595());
				if (!string.IsNullOrEmpty(processHint))
				{
					DateTime utcNow = DateTime.UtcNow;
					using (Process process = Process.GetCurrentProcess())
					{
						// Evidence is limited to the last 30 seconds.
						if (ProcessEvidence.TryCollect(processHint, process.Id, utcNow.AddSeconds(-30.0), utcNow, out string evidence))
						{
							stringBuilder.Append(evidence).Append('\n');
						}
					}
				}
				if (!string.IsNullOrEmpty(reportPath))
				{
					if (!InspectionReports.TryRead(reportPath, out string report))
					{
						// An unreadable inspection report makes the whole submission return false.
						return false;
					}
					stringBuilder.Append(report).Append('\n');
				}
				// The text is cut to 15000 before encryption.
				string payload = EncryptPayload(InspectionReports.Truncate(stringBuilder.ToString(), 15000));
				bool saved = SecureStore.SaveProtectedToken(username, payload, !string.IsNullOrEmpty(reportPath), securityObservationRunId);
				AppendLauncherLog(StringTable.CachedText3596() + (saved ? StringTable.CachedText3597() : StringTable.CachedText1210()));
				return saved;
			}
			catch
			{
				return false;
			}
		}

		private static bool IsRunningFromInstalledLayout()
		{
			try
			{
				string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				string fileName = Path.GetFileName(directoryName);
				// The install root is three directory levels above the assembly's folder.
				string installRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(directoryName)));
				if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(installRoot))
				{
					return false;
				}
				return File.Exists(Path.Combine(installRoot, StringTable.CachedText3598(), fileName, StringTable.CachedText3599()));
			}
			catch
			{
				return false;
			}
		}

		private bool ShowAntiCheatConsentIfNeeded()
		{
			// Outside the installed layout the consent dialog is never shown and the launch is
			// allowed.
			if (!IsRunningFromInstalledLayout())
			{
				return true;
			}
			if (AntiCheatConsentDialog.IsConsentRecorded(launcherFolder))
			{
				return true;
			}
			AntiCheatConsentDialog antiCheatConsentDialog = new AntiCheatConsentDialog();
			antiCheatConsentDialog.Owner = this;
			bool accepted = antiCheatConsentDialog.ShowDialog().GetValueOrDefault();
			AppendLauncherLog(StringTable.CachedText3600() + accepted.ToString());
			if (accepted)
			{
				AntiCheatConsentDialog.WriteConsentRecord(launcherFolder);
			}
			return accepted;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Every close is cancelled until closeDrainComplete is set. Only the first one cancels
			// the lifetime and starts the drain.
			if (!closeDrainComplete)
			{
				e.Cancel = true;
				if (!closeDrainStarted)
				{
					closeDrainStarted = true;
					isClosing = true;
					try
					{
						launcherLifetime.Cancel();
					}
					catch
					{
					}
					// This is not awaited, so OnClosing returns straight away.
					DrainBeforeCloseAsync();
				}
				return;
			}
			base.OnClosing(e);
		}

		internal void KillGameProcess()
		{
			// The field is read once, so the same session is checked and disposed.
			LocalUiSession session = Volatile.Read(ref coordinatorUi);
			if (session != null)
			{
				session.Dispose();
			}
			// A local copy keeps the check and the kill on the same process object.
			Process process = gameProcess;
			try
			{
				if (process != null && !process.HasExited)
				{
					process.Kill();
				}
			}
			catch (Exception ex)
			{
				AppendLauncherLog(StringTable.CachedText3601() + ex.GetType().Name);
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			isClosing = true;
			App.OnlinePlayerCountUpdated -= QueueStatusUpdate;
			try
			{
				skinHttpClient.Dispose();
			}
			catch
			{
			}
			try
			{
				httpClient?.Dispose();
			}
			catch
			{
			}
			try
			{
				discordPresence?.Dispose();
			}
			catch
			{
			}
			Process process = gameProcess;
			try
			{
				if (process != null && !process.HasExited)
				{
					process.Kill();
					// Waits up to 3 seconds for the game to exit before disposing it.
					process.WaitForExit(3000);
				}
			}
			catch
			{
			}
			try
			{
				process?.Dispose();
			}
			catch
			{
			}
			base.OnClosed(e);
		}

		private void ExitWithSecurityWarning(string reason, string details)
		{
			try
			{
				SubmitSecurityReport(reason, details, null);
			}
			catch
			{
			}
			// The order is: save the report, kill the game, send the report with a 2500 limit,
			// show the warning, then exit with code 6.
			KillGameProcess();
			ReportClient.SendReport(StringTable.CachedText3614(), StringTable.CachedText3615() + reason + StringTable.CachedText3616() + details, AppendLauncherLog, 2500);
			AntivirusGuard.ShowWarning(reason);
			try
			{
				Environment.Exit(6);
			}
			catch
			{
			}
		}

		private bool SubmitBrowserSecurityReport(string reportPath)
		{
			return SubmitSecurityReport(StringTable.CachedText3617(), null, reportPath);
		}
	}
}
