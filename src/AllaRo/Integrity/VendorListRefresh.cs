using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using App.Security;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// The bounded refresh of the remote vendor list: one download, kept in the owner-only data
    /// folder where the module policy reads it.
    /// </summary>
    internal static class VendorListRefresh
    {
        /// <summary>True only if a list arrived within timeoutMs and was stored.</summary>
        internal static bool Run(Action<string> log, int timeoutMs)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.VendorListUrl());
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                // The timer aborts the request when the whole refresh outlasts timeoutMs, not only
                // a single read.
                using (new Timer(delegate { request.Abort(); }, null, timeoutMs, Timeout.Infinite))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    // One byte more than the folder takes shows a list that would not fit.
                    byte[] buffer = new byte[SecureDirectory.MaxFileBytes + 1];
                    int length = 0, read;
                    while (length < buffer.Length && (read = body.Read(buffer, length, buffer.Length - length)) > 0)
                        length += read;
                    if (response.StatusCode != HttpStatusCode.OK || length == 0 || length > SecureDirectory.MaxFileBytes)
                    {
                        log?.Invoke(StringTable.VendorRefreshRefused() + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                        return false;
                    }
                    byte[] list = new byte[length];
                    Buffer.BlockCopy(buffer, 0, list, 0, length);
                    bool stored = SecureStore.Write(StringTable.VendorListFileName(), list);
                    log?.Invoke(stored ? StringTable.VendorRefreshStored() : StringTable.VendorRefreshNotStored());
                    return stored;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke(StringTable.VendorRefreshFailed() + ex.GetType().Name);
                return false;
            }
        }
    }
}
