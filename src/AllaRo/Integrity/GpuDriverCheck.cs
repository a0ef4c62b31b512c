using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// The display adapters and their drivers as Windows records them in the display class key,
    /// and the runtime files the game needs.
    /// </summary>
    internal static class GpuDriverCheck
    {
        private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        internal sealed class GpuReport
        {
            internal string AdapterWords = string.Empty;
            internal readonly List<string> DriverVersions = new List<string>();
            internal bool IcdRegistered;
            /// <summary>At least one adapter runs a driver of its own vendor, not Microsoft's basic one.</summary>
            internal bool VendorDriver;
        }

        internal static GpuReport Inspect()
        {
            GpuReport report = new GpuReport();
            List<string> adapters = new List<string>();
            using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKey))
            {
                foreach (string name in classKey == null ? new string[0] : classKey.GetSubKeyNames())
                {
                    // Adapters are the numbered instance keys (0000, 0001, ...); other subkeys such as
                    // Properties are not readable and are skipped.
                    int number;
                    if (name.Length != 4 || !int.TryParse(name, out number))
                        continue;
                    using (RegistryKey adapter = classKey.OpenSubKey(name))
                    {
                        string description = adapter?.GetValue("DriverDesc") as string;
                        if (string.IsNullOrEmpty(description))
                            continue;
                        string version = adapter.GetValue("DriverVersion") as string;
                        string provider = adapter.GetValue("ProviderName") as string;
                        adapters.Add(description);
                        report.DriverVersions.Add(version ?? string.Empty);
                        if (!string.IsNullOrEmpty(version) && !string.Equals(provider, "Microsoft", StringComparison.OrdinalIgnoreCase))
                            report.VendorDriver = true;
                        // An OpenGL installable client driver (ICD) registers its name under the adapter.
                        if (adapter.GetValue("OpenGLDriverName") != null)
                            report.IcdRegistered = true;
                    }
                }
            }
            report.AdapterWords = string.Join(StringTable.CachedText2579(), adapters);
            return report;
        }

        /// <summary>
        /// The driver update link when adapters are known and none runs a vendor driver; null when
        /// the driver is usable (or nothing could be read).
        /// </summary>
        internal static string GetDriverUpdateUrl(GpuReport report)
        {
            return report.DriverVersions.Count == 0 || report.VendorDriver ? null : StringTable.GpuDriverUpdateUrl();
        }

        internal static string FormatNotice(string driverUpdateUrl)
        {
            return StringTable.GpuDriverNotice() + driverUpdateUrl;
        }

        internal static string FormatIcdMissingNotice(GpuReport report)
        {
            return StringTable.GpuIcdMissingNotice() + report.AdapterWords;
        }

        /// <summary>The runtime files missing from the system folder.</summary>
        internal static List<string> GetMissingVcRuntimeFiles()
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            List<string> missing = new List<string>();
            foreach (string file in StringTable.VcRuntimeFiles().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                if (!File.Exists(Path.Combine(system, file)))
                    missing.Add(file);
            return missing;
        }

        /// <summary>The prompt that lists the missing runtime files and offers the installer.</summary>
        internal static string FormatVcRuntimePrompt(List<string> missingFiles)
        {
            return StringTable.VcRuntimeMissingPrompt() + string.Join(StringTable.CachedText2579(), missingFiles);
        }
    }
}
