/*
 * Records a per-executable GPU preference under the current user's DirectX UserGpuPreferences key,
 * which Windows reads when choosing a GPU for an executable. The value requests high performance.
 * The executable path is validated first, an existing entry is never overwritten, and each outcome
 * is reported as a GpuPreferenceResult instead of an exception.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Integrity
{
    internal static class GpuPreference
    {
        internal const string WindowsPreferenceSubKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
        internal const string HighPerformanceValue = "GpuPreference=2;";

        internal static GpuPreferenceResult ApplyGpuPreference(string currentExecutable, string gameRoot)
        {
            try
            {
                if (!TryValidateExecutable(currentExecutable, gameRoot, out var trustedExecutable))
                    return GpuPreferenceResult.InvalidHostPath;

                // CreateSubKey opens the key if it exists and creates it otherwise.
                using (var key = Registry.CurrentUser.CreateSubKey(
                    WindowsPreferenceSubKey,
                    RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    return key == null
                        ? GpuPreferenceResult.Unavailable
                        : SetGpuPreferenceValue(key, trustedExecutable);
                }
            }
            catch
            {
                return GpuPreferenceResult.Unavailable;
            }
        }

        /// <summary>
        /// The value name is the full executable path. An existing value is left untouched: it
        /// reports AlreadyConfigured if it requests high performance, and ConflictingPreference
        /// otherwise, including for non-string values. Only a missing value is written.
        /// </summary>
        internal static GpuPreferenceResult SetGpuPreferenceValue(RegistryKey key, string fullExecutablePath)
        {
            if (key == null || string.IsNullOrWhiteSpace(fullExecutablePath) ||
                !Path.IsPathRooted(fullExecutablePath) || fullExecutablePath.IndexOf('\0') >= 0)
                return GpuPreferenceResult.InvalidHostPath;
            try
            {
                var existing = key.GetValue(fullExecutablePath, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (existing != null)
                {
                    return IsHighPerformanceSet(existing as string)
                        ? GpuPreferenceResult.AlreadyConfigured
                        : GpuPreferenceResult.ConflictingPreference;
                }
                key.SetValue(fullExecutablePath, HighPerformanceValue, RegistryValueKind.String);
                return GpuPreferenceResult.Created;
            }
            catch
            {
                return GpuPreferenceResult.Unavailable;
            }
        }

        /// <summary>
        /// Accepts the executable only if its full path equals gameRoot joined with a fixed file
        /// name, compared case-insensitively, and the file exists. Embedded null characters are
        /// rejected up front. Because GetFullPath normalizes "..", a path such as
        /// C:\Game\bin\..\name resolves to C:\Game\name before comparison.
        /// </summary>
        internal static bool TryValidateExecutable(string currentExecutable, string gameRoot, out string fullExecutablePath)
        {
            fullExecutablePath = null;
            if (string.IsNullOrWhiteSpace(currentExecutable) || string.IsNullOrWhiteSpace(gameRoot) ||
                currentExecutable.IndexOf('\0') >= 0 || gameRoot.IndexOf('\0') >= 0)
                return false;

            try
            {
                var expected = Path.GetFullPath(Path.Combine(Path.GetFullPath(gameRoot), AdminKey.SharedS("TWluZWNyYWZ0LmV4ZQ==")));
                var actual = Path.GetFullPath(currentExecutable);
                if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase) || !File.Exists(actual))
                    return false;
                fullExecutablePath = actual;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits on semicolons and then on the first '='. For example,
        /// "SwapEffectUpgradeEnable=1;GpuPreference=2;" gives true and "GpuPreference=1;" gives
        /// false. The name is matched case-insensitively after trimming, and the value must be
        /// exactly "2".
        /// </summary>
        internal static bool IsHighPerformanceSet(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            foreach (var entry in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] { '=' }, 2);
                if (parts.Length == 2 &&
                    string.Equals(parts[0].Trim(), "GpuPreference", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(parts[1].Trim(), "2", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
