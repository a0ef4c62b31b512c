using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using App.Security;
using App.Strings;
using Microsoft.Win32.SafeHandles;

namespace Integrity
{
    /// <summary>Where a loaded module lies, reported with the verdict for the evidence records.</summary>
    internal enum ModuleTrust
    {
        Unknown = 0,
        Launcher = 1,
        System = 2,
    }

    /// <summary>
    /// Decides whether a module loaded into the launcher is trusted. Files under the Windows folder
    /// (the OS, the .NET runtime and its unsigned native images) are trusted where they lie; every
    /// other file, the launcher's own folder included, needs a valid Authenticode signature (or a
    /// signer on the vendor list).
    /// </summary>
    internal sealed class ModulePolicy : IDisposable
    {
        internal static class LauncherIdentity
        {
            /// <summary>The launcher's build number, named in the policy's log lines.</summary>
            internal static readonly int Version = typeof(ModulePolicy).Assembly.GetName().Version.Build;
        }

        private const int CacheOnlyUrlRetrieval = 0x1000;
        private const int CertUntrustedRoot = unchecked((int)0x800B0109);
        private const int CertChaining = unchecked((int)0x800B010A);
        private static readonly int[] Refusals =
        {
            unchecked((int)0x800B0100), // TRUST_E_NOSIGNATURE
            unchecked((int)0x800B0003), // TRUST_E_SUBJECT_FORM_UNKNOWN
            unchecked((int)0x800B0004), // TRUST_E_SUBJECT_NOT_TRUSTED
            unchecked((int)0x80096010), // TRUST_E_BAD_DIGEST
            unchecked((int)0x800B0111), // TRUST_E_EXPLICIT_DISTRUST
            unchecked((int)0x800B010C), // CERT_E_REVOKED
            unchecked((int)0x800B0101), // CERT_E_EXPIRED
        };

        private readonly string ownFolder;
        private readonly string systemFolder;

        private ModulePolicy(string ownFolder, string systemFolder)
        {
            this.ownFolder = ownFolder;
            this.systemFolder = systemFolder;
        }

        internal static ModulePolicy Create(string folder)
        {
            return new ModulePolicy(FolderPrefix(folder), FolderPrefix(Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
        }

        internal bool TryAccept(string fileName, out string detail)
        {
            ModuleTrust role;
            return TryAccept(fileName, out detail, out role, null);
        }

        /// <summary>
        /// image, when given, is an open handle that the signature is read through instead of the
        /// path. A detail starting with ProofUnavailable marks a verdict that could not be reached
        /// (InspectionReports.IsConclusive); one with RemoteVendorMarker a signer that a refreshed
        /// vendor list (VendorListRefresh.Run) may still name.
        /// </summary>
        internal bool TryAccept(string fileName, out string detail, out ModuleTrust role, SafeFileHandle image)
        {
            role = ModuleTrust.Unknown;
            detail = string.Empty;
            int result;
            try
            {
                string full = Path.GetFullPath(fileName);
                if (IsUnder(full, systemFolder))
                {
                    role = ModuleTrust.System;
                    return true;
                }
                if (IsUnder(full, ownFolder)) role = ModuleTrust.Launcher;
                result = CoordinatorImage.Verdict(full, image, CacheOnlyUrlRetrieval);
                if ((result == CertUntrustedRoot || result == CertChaining) && IsListedVendor(full)) return true;
            }
            catch (Exception ex)
            {
                detail = StringTable.ProofUnavailable() + ex.GetType().Name;
                return false;
            }
            if (result == 0) return true;
            string code = "0x" + result.ToString("X8", CultureInfo.InvariantCulture);
            if (result == CertUntrustedRoot || result == CertChaining) detail = StringTable.RemoteVendorMarker() + code;
            else if (Array.IndexOf(Refusals, result) >= 0) detail = code;
            else detail = StringTable.ProofUnavailable() + code;
            return false;
        }

        public void Dispose()
        {
        }

        /// <summary>A folder matches as a prefix ending in a separator, so C:\Game does not cover C:\GameX.</summary>
        private static string FolderPrefix(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder)) return null;
            string full = Path.GetFullPath(folder);
            return full[full.Length - 1] == Path.DirectorySeparatorChar ? full : full + Path.DirectorySeparatorChar;
        }

        private static bool IsUnder(string path, string folder)
        {
            return folder != null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A signer whose chain ends outside the local roots is trusted when the vendor list that VendorListRefresh.Run
        /// keeps in the data folder names its certificate's thumbprint (one a line).
        /// </summary>
        private static bool IsListedVendor(string path)
        {
            try
            {
                string folder;
                if (!SecureDirectory.TryGetValidatedDirectory(out folder)) return false;
                string signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).Thumbprint;
                using (StreamReader list = new StreamReader(DirectoryGuard.OpenFile(Path.Combine(folder, StringTable.VendorListFileName()))))
                    for (string line = list.ReadLine(); line != null; line = list.ReadLine())
                        if (string.Equals(line.Trim(), signer, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }
    }
}
