/*
 * Downloads and checks the files the launcher needs, and blocks start-up on a security scan.
 * DownloadTextAsync fetches text through the client from GetHttpClient. FindJavaComponentAsync
 * uses it to get a runtime's file manifest and builds that runtime under the runtimes folder.
 * DownloadAssetsAsync reads a local asset index and fills the objects folder. Both download loops
 * keep files whose size and hash already match, check each file again after downloading it, stop
 * at the first failure and report progress through SetProgress. RunSecurityCheckAsync waits for
 * inspection, then runs the scan off the UI thread with a time limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using App.Strings;

namespace AllaRo
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Returns the response body, or null in three cases: a blank url, a non-success status
		/// (logged and not retried), or two failed attempts. Each attempt gets its own timeout
		/// token. Any exception, including cancellation when the timeout runs out, is swallowed.
		/// </summary>
		private async Task<string> DownloadTextAsync(string url, TimeSpan timeout)
		{
			if (string.IsNullOrWhiteSpace(url))
			{
				return null;
			}
			// There are at most two attempts, with a one-second pause only between the first and
			// the second.
			for (var retry = 0; retry < 2; retry++)
			{
				try
				{
					using (var cts = new System.Threading.CancellationTokenSource(timeout))
					using (var response = await GetHttpClient().GetAsync(url, cts.Token).ConfigureAwait(false))
					{
						if (!response.IsSuccessStatusCode)
						{
							AppendLauncherLog(string.Format(StringTable.HttpErrorFormat(), (int)response.StatusCode, url));
							return null;
						}
						return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					}
				}
				catch
				{
				}
				if (retry == 0)
				{
					try
					{
						await Task.Delay(1000).ConfigureAwait(false);
					}
					catch
					{
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns false if the index file is missing, if its objects map is empty, or if any asset
		/// fails to download or verify. Progress for this step is spread across the range from
		/// progressStart to progressEnd.
		/// </summary>
		private async Task<bool> DownloadAssetsAsync(string assetIndexPath, int progressStart, int progressEnd)
		{
			if (string.IsNullOrWhiteSpace(assetIndexPath) || !File.Exists(assetIndexPath))
			{
				return false;
			}
			var json = File.ReadAllText(assetIndexPath);
			var root = AsDictionary(jsonSerializer.DeserializeObject(json));
			var objects = AsDictionary(GetValueOrNull(root, StringTable.AssetObjectsKey()));
			if (objects.Count == 0)
			{
				return false;
			}
			var total = Math.Max(1, objects.Count);
			var done = 0;
			foreach (var entry in objects)
			{
				var asset = AsDictionary(entry.Value);
				var hash = GetStringValue(asset, StringTable.HashKey());
				var size = GetLongValue(asset, StringTable.SizeKey());
				// An entry with a missing or one-character hash is counted as done and skipped, so
				// the progress count still reaches total.
				if (string.IsNullOrWhiteSpace(hash) || hash.Length < 2)
				{
					done++;
					continue;
				}
				// Each file is stored in a subfolder named after the first two hash characters.
				// For example, hash "ab12…" goes to objectsFolder/ab/ab12….
				var dir = Path.Combine(objectsFolder, hash.Substring(0, 2));
				var path = Path.Combine(dir, hash);
				// A file that already matches is kept. Otherwise it is downloaded, and a mismatch
				// after downloading ends the whole run with false.
				if (!FileMatchesSizeAndHash(path, size, hash))
				{
					var url = StringTable.AssetBaseUrl() + hash.Substring(0, 2) + StringTable.CachedText158() + hash;
					if (!(await DownloadFileAsync(url, path).ConfigureAwait(false)))
					{
						AppendLauncherLog(StringTable.AssetDownloadFailedText() + entry.Key);
						return false;
					}
					if (!FileMatchesSizeAndHash(path, size, hash))
					{
						AppendLauncherLog(StringTable.AssetVerifyFailedText() + entry.Key);
						return false;
					}
				}
				done++;
				// Progress is updated every 50 assets and on the last one. For example, with start
				// 10, end 60 and 100 of 400 done, the value is 10 + (int)(50 × 100 / 400) = 22.
				if (done % 50 == 0 || done == total)
				{
					SetProgress(progressStart + (int)((progressEnd - progressStart) * (double)done / total), string.Format(StringTable.AssetProgressFormat(), done, total));
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true only when inspection passes and the scan finishes in time without a
		/// detection. After a timeout or a detection, the user is shown a message and false is
		/// returned.
		/// </summary>
		private async Task<bool> RunSecurityCheckAsync()
		{
			SetProgress(2, StringTable.SecurityCheckStatusText());
			if (!(await WaitForInspectionAsync()))
			{
				return false;
			}
			var sw = Stopwatch.StartNew();
			// Item1 of the result is the detection flag and Item2 is the detail text that gets
			// logged and shown.
			var checkTask = Task.Run(new Func<Tuple<bool, string>>(DelegateCache.Instance.RunCheatScan));
			// The check runs on the thread pool and is raced against a 90-second delay. On timeout
			// the task keeps running, and its later result goes to OnLateSecurityCheckCompleted.
			var anyTask = await Task.WhenAny(checkTask, Task.Delay(90000));
			if (anyTask != checkTask)
			{
				AppendLauncherLog(StringTable.SecurityCheckTimeoutText() + sw.ElapsedMilliseconds + StringTable.TimeoutSeparatorText() + 90000);
				AppendLauncherLog(StringTable.SecurityCheckTimeoutDetailText());
				Integrity.ReportClient.SetNote(StringTable.SecurityCheckTimeoutNote() + sw.ElapsedMilliseconds);
				checkTask.ContinueWith(OnLateSecurityCheckCompleted);
				ShowErrorMessage(StringTable.SecurityCheckTimeoutError());
				return false;
			}
			// checkTask has already completed at this point, so this await only unwraps its
			// result.
			var result = await checkTask;
			AppendLauncherLog(StringTable.SecurityCheckResultPrefix() + (result.Item1 ? StringTable.DetectedText() : StringTable.CleanText()) + StringTable.ElapsedText() + sw.ElapsedMilliseconds + StringTable.TimeoutSeparatorText() + 90000);
			if (result.Item1)
			{
				AppendLauncherLog(StringTable.DetectionLogPrefix() + result.Item2);
				// A detection goes to App.ShowSecurityShutdown when the current application is an
				// App. Otherwise a plain error message is shown.
				if (Application.Current is App app && app != null)
				{
					app.ShowSecurityShutdown(result.Item2);
				}
				else
				{
					ShowErrorMessage(StringTable.SecurityBlockPrefix() + result.Item2 + StringTable.SecurityBlockSuffix());
				}
				return false;
			}
			// The claimed user is only logged. If the lookup fails, or is not ready within
			// WindowCloseDrainMilliseconds, this step is ignored and the check still passes.
			try
			{
				var claimedUserTask = Task.Run(new Func<string>(DelegateCache.Instance.LoadClaimedUser));
				var finished = await Task.WhenAny(claimedUserTask, Task.Delay(WindowCloseDrainMilliseconds));
				if (finished == claimedUserTask && claimedUserTask.Result != null)
				{
					AppendLauncherLog(StringTable.LauncherTokenLogPrefix() + claimedUserTask.Result);
				}
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Returns the path to the runtime's java executable once it meets requiredMajor, or null
		/// on any failure. A valid installed copy is reused; otherwise the runtime is downloaded
		/// from the manifest.
		/// </summary>
		private async Task<string> FindJavaComponentAsync(string component, int requiredMajor)
		{
			var runtimeFolder = Path.Combine(javaRuntimesFolder, SanitizeFileName(component));
			var directJava = Path.Combine(runtimeFolder, StringTable.JavaBinFolder(), StringTable.JavaExecutableName());
			if (File.Exists(directJava) && IsJavaVersionSatisfied(ReadJavaVersionFromPath(directJava), requiredMajor))
			{
				// When IsJavaHomeValid returns false here, the runtime is logged as broken and the
				// folder is deleted, so it is downloaded again below. Only a true result reuses
				// directJava.
				if (!MainWindow.IsJavaHomeValid(runtimeFolder))
				{
					AppendLauncherLog(StringTable.BrokenRuntimeText());
					try
					{
						Directory.Delete(runtimeFolder, true);
					}
					catch
					{
					}
				}
				else
				{
					return directJava;
				}
			}
			var manifestText = await FetchJava8ManifestAsync().ConfigureAwait(false);
			if (string.IsNullOrWhiteSpace(manifestText))
			{
				return null;
			}
			var manifest = AsDictionary(jsonSerializer.DeserializeObject(manifestText));
			// The x64 key is tried first on a 64-bit OS. If that section is empty, the x86 key is
			// used.
			var platformKey = Environment.Is64BitOperatingSystem ? StringTable.PlatformKeyX64() : StringTable.PlatformKeyX86();
			var platform = AsDictionary(GetValueOrNull(manifest, platformKey));
			if (platform.Count == 0 && Environment.Is64BitOperatingSystem)
			{
				platformKey = StringTable.PlatformKeyX86();
				platform = AsDictionary(GetValueOrNull(manifest, platformKey));
			}
			if (platform.Count == 0)
			{
				AppendLauncherLog(StringTable.PlatformMissingText() + platformKey);
				return null;
			}
			// The component's list is searched, and the first entry that is a non-empty dictionary
			// is used.
			var entryRow = ToObjectList(GetValueOrNull(platform, component)).Select(AsDictionary).FirstOrDefault(DelegateCache.Instance.HasDictionaryEntries);
			if (entryRow == null)
			{
				AppendLauncherLog(StringTable.ComponentMissingText() + platformKey + StringTable.CachedText158() + component);
				return null;
			}
			var manifestUrl = GetStringValue(AsDictionary(GetValueOrNull(entryRow, StringTable.ManifestKey())), StringTable.UrlKey());
			if (string.IsNullOrWhiteSpace(manifestUrl))
			{
				return null;
			}
			var versionMeta = AsDictionary(GetValueOrNull(entryRow, StringTable.VersionKey()));
			var runtimeVersion = GetStringValue(versionMeta, StringTable.CachedText37());
			AppendLauncherLog(StringTable.RuntimeDownloadText() + component + StringTable.CachedText84() + runtimeVersion);
			var javaManifestJson = await DownloadTextAsync(manifestUrl, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
			if (string.IsNullOrWhiteSpace(javaManifestJson))
			{
				return null;
			}
			var javaManifest = AsDictionary(jsonSerializer.DeserializeObject(javaManifestJson));
			var files = AsDictionary(GetValueOrNull(javaManifest, StringTable.FilesKey()));
			// Math.Max keeps the progress division valid when the manifest lists no files. In that
			// case the loop does not run and the final check decides the result.
			var fileCount = Math.Max(1, files.Count);
			var filesDone = 0;
			foreach (var fileItem in files)
			{
				var relative = NormalizePath(fileItem.Key);
				if (string.IsNullOrWhiteSpace(relative))
				{
					continue;
				}
				var entry = AsDictionary(fileItem.Value);
				var type = GetStringValue(entry, StringTable.TypeKey());
				// Each path is resolved to a full path and must start with the runtime root.
				// Entries whose relative path climbs out of the root, such as "../x", are logged
				// and skipped.
				var targetPath = Path.GetFullPath(Path.Combine(runtimeFolder, relative));
				var runtimeRootCheck = Path.GetFullPath(runtimeFolder);
				if (!targetPath.StartsWith(runtimeRootCheck, StringComparison.OrdinalIgnoreCase))
				{
					AppendLauncherLog(StringTable.UnsafePathText() + fileItem.Key);
					continue;
				}
				// Directory entries are only created. File entries are fetched from their raw
				// download. Entries of any other type are left alone but still counted.
				if (type.Equals(StringTable.DirectoryTypeName(), StringComparison.OrdinalIgnoreCase))
				{
					Directory.CreateDirectory(targetPath);
				}
				else if (type.Equals(StringTable.FileTypeName(), StringComparison.OrdinalIgnoreCase))
				{
					var download = AsDictionary(GetValueOrNull(AsDictionary(GetValueOrNull(entry, StringTable.DownloadsKey())), StringTable.RawKey()));
					var url = GetStringValue(download, StringTable.UrlKey());
					var expectedSize = GetLongValue(download, StringTable.SizeKey());
					var sha1 = GetStringValue(download, StringTable.Sha1Key());
					if (string.IsNullOrWhiteSpace(url))
					{
						continue;
					}
					if (!FileMatchesSizeAndHash(targetPath, expectedSize, sha1))
					{
						if (!(await DownloadFileAsync(url, targetPath).ConfigureAwait(false)))
						{
							AppendLauncherLog(StringTable.RuntimeFileDownloadFailedText() + fileItem.Key);
							return null;
						}
						if (!FileMatchesSizeAndHash(targetPath, expectedSize, sha1))
						{
							AppendLauncherLog(StringTable.RuntimeFileVerifyFailedText() + fileItem.Key);
							// The mismatched copy is removed so that no bad file is left at the
							// target path.
							try { File.Delete(targetPath); } catch { }
							return null;
						}
					}
				}
				filesDone++;
				if (filesDone % 25 == 0 || filesDone == fileCount)
				{
					// Runtime progress covers 80 to 88. For example, 50 of 200 files gives 80 +
					// (int)(8.0 × 50 / 200) = 82.
					SetProgress(80 + (int)(8.0 * filesDone / fileCount), string.Format(StringTable.RuntimeProgressFormat(), filesDone, fileCount));
				}
			}
			// The version is read again from the executable, so a download that did not produce a
			// recent enough java returns null.
			return File.Exists(directJava) && IsJavaVersionSatisfied(ReadJavaVersionFromPath(directJava), requiredMajor) ? directJava : null;
		}
	}
}
