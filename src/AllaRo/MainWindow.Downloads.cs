/*
 * Downloads files, text and images over HTTP for the launcher window, retrying and falling back
 * across URLs. A file download streams into a temporary path beside the target. The target is
 * replaced only after the whole body has been copied, so a failed transfer never touches an
 * existing file. The list-based helpers try URLs in order and stop at the first success. Most
 * failures are logged through AppendLauncherLog and turned into false or null, and image loading
 * stops when launcherLifetime is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Strings;
using Integrity;

namespace AllaRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only after the body has been written and moved to finalPath. It returns
        /// false for blank arguments or once both attempts fail.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string finalPath)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(finalPath))
                return false;

            // A non-success status moves straight to attempt 2. An exception on attempt 1 first
            // waits 500 × 1 = 500 ms; attempt 2 never waits.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // The temp path is finalPath joined with StringTable.vn(), so it sits in the same
                // directory as the target.
                string tempPath = string.Concat(finalPath, StringTable.vn());
                try
                {
                    string directory = Path.GetDirectoryName(finalPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);

                    // Removes a leftover from an earlier attempt; a failed delete is ignored
                    // because FileMode.Create below truncates the file anyway.
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk rather than buffered whole in memory.
                    using (var response = await GetHttpClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            AppendLauncherLog(string.Format("[!] Сервер вернул HTTP {0} (попытка {1})", (int)response.StatusCode, attempt));
                            continue;
                        }

                        using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 8192, true))
                        {
                            await responseStream.CopyToAsync(fileStream).ConfigureAwait(false);
                        }
                    }

                    // File.Move fails if the destination exists, so the old file is deleted first,
                    // after clearing attributes such as read-only that would block the delete.
                    if (File.Exists(finalPath))
                    {
                        try { File.SetAttributes(finalPath, FileAttributes.Normal); } catch { }
                        File.Delete(finalPath);
                    }

                    File.Move(tempPath, finalPath);
                    return true;
                }
                catch (Exception ex)
                {
                    AppendLauncherLog(string.Format("[!] Ошибка загрузки (попытка {0}): {1}", attempt, ex.GetType().Name));
                    // A disposed shared client would fail every later request, so it is reset
                    // before the retry.
                    if (ex is ObjectDisposedException)
                        ResetHttpClient();

                    try
                    {
                        // Drops the partial file so a broken download is never left beside the
                        // target.
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch { }

                    if (attempt < 2)
                        await Task.Delay(500 * attempt).ConfigureAwait(false);
                }
            }

            return false;
        }

        private async Task<bool> DownloadFirstAvailableAsync(IEnumerable<string> urls, string finalPath)
        {
            // A null list counts as empty. Each URL gets DownloadFileAsync's two attempts, so
            // three URLs can mean up to six requests.
            foreach (var url in urls ?? Enumerable.Empty<string>())
            {
                if (await DownloadFileAsync(url, finalPath).ConfigureAwait(false))
                    return true;
            }

            return false;
        }

        private async Task<string> FetchJava8ManifestAsync()
        {
            var urls = JavaRuntimeManifestUrls;
            foreach (var url in urls)
            {
                try
                {
                    // An empty or whitespace reply counts as a miss and the next URL is tried. The
                    // method returns null when every URL misses.
                    var json = await DownloadTextAsync(url, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(json))
                        return json;
                }
                catch (Exception ex)
                {
                    AppendLauncherLog("[!] Не удалось получить манифест Java: " + url + " - " + ex.Message);
                }
            }

            return null;
        }

        private async Task<BitmapImage> LoadFirstImageAsync(IEnumerable<string> urls, int decodePixelWidth)
        {
            // Runs over the whole list twice with a 3 s pause in between. Cancelling
            // launcherLifetime during that pause returns null at once.
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass > 0)
                {
                    try { await Task.Delay(3000, launcherLifetime.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return null; }
                }

                foreach (var url in urls)
                {
                    try
                    {
                        using (var localCts = CancellationTokenSource.CreateLinkedTokenSource(launcherLifetime.Token))
                        {
                            // Each URL gets at most 12 s, and shutdown also cancels it through the
                            // linked lifetime token.
                            localCts.CancelAfter(TimeSpan.FromSeconds(12.0));
                            using (var response = await skinHttpClient.GetAsync(url, localCts.Token).ConfigureAwait(false))
                            {
                                response.EnsureSuccessStatusCode();
                                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                                // A null from DecodeImage moves on to the next URL instead of
                                // ending the search.
                                var image = DecodeImage(bytes, decodePixelWidth);
                                if (image != null)
                                    return image;
                            }
                        }
                    }
                    catch (OperationCanceledException) when (launcherLifetime.IsCancellationRequested)
                    {
                        // Only launcherLifetime cancellation reaches this handler. A 12 s per-URL
                        // timeout fails the filter, falls to the general handler, is logged, and
                        // the next URL is tried.
                        return null;
                    }
                    catch (Exception ex)
                    {
                        AppendLauncherLog("[!] Не удалось скачать картинку скина: " + url + " - " + ex.Message);
                    }
                }
            }

            return null;
        }

        private async Task<string> FetchPageTextAsync(string url)
        {
            try
            {
                // Unlike the manifest fetch, this fetch uses an 8 s limit and makes a single try
                // before returning null.
                return await DownloadTextAsync(url, TimeSpan.FromSeconds(8.0)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppendLauncherLog("[!] Не удалось получить текст с " + url + " - " + ex.Message);
                return null;
            }
        }

        private async Task<byte[]> DownloadImageBytesAsync(string url)
        {
            // This first request sits outside the try, so its network errors propagate to the
            // caller rather than yielding null.
            var bytes = await GetHttpClient().GetByteArrayAsync(url).ConfigureAwait(false);
            if (bytes != null && ImageSignature.IsPngOrJpeg(bytes))
                return bytes;

            try
            {
                var uri = new Uri(url);
                string path = uri.AbsolutePath ?? string.Empty;
                // Only when host and path match the StringTable values is one retry made, at a URL
                // rebuilt from the scheme, host, path and query with StringTable pieces in
                // between.
                if (uri.Host.EndsWith(StringTable.aku(), StringComparison.OrdinalIgnoreCase) && path.EndsWith(StringTable.akV(), StringComparison.OrdinalIgnoreCase))
                {
                    var fallbackUrl = string.Concat(uri.Scheme, StringTable.akv(), uri.Host, StringTable.akW(), path, uri.Query);
                    var fallbackBytes = await GetHttpClient().GetByteArrayAsync(fallbackUrl).ConfigureAwait(false);
                    if (fallbackBytes != null && ImageSignature.IsPngOrJpeg(fallbackBytes))
                        return fallbackBytes;

                    // Both responses failed the image check, so null is returned with a log entry
                    // marked as a repeat download.
                    AppendLauncherLog("[!] Файл не похож на изображение: " + Path.GetFileName(path) + " (повторная загрузка)");
                    return null;
                }

                // Any other URL gets no retry; the bytes are rejected and the method falls through
                // to return null.
                AppendLauncherLog("[!] Файл не похож на изображение: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                AppendLauncherLog("[!] Ошибка загрузки изображения: " + ex.GetType().Name);
            }

            return null;
        }
    }
}
