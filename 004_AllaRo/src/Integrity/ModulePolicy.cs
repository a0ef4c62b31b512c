using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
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
    /// other file, the launcher's own folder included, needs a valid Authenticode signature.
    /// </summary>
    internal sealed class ModulePolicy : IDisposable
    {
        internal static class LauncherIdentity
        {
            /// <summary>The launcher's build number, named in the policy's log lines.</summary>
            internal static readonly int Version = typeof(ModulePolicy).Assembly.GetName().Version.Build;
        }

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
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustFileInfo
        {
            internal int Size;
            internal IntPtr FilePath;
            internal IntPtr File;
            internal IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData
        {
            internal int Size;
            internal IntPtr PolicyCallbackData;
            internal IntPtr SipClientData;
            internal int UiChoice;
            internal int RevocationChecks;
            internal int UnionChoice;
            internal IntPtr FileInfo;
            internal int StateAction;
            internal IntPtr StateData;
            internal IntPtr UrlReference;
            internal int ProvFlags;
            internal int UiContext;
            internal IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        private readonly string ownFolder;
        private readonly string systemFolder;
        private bool disposed;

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
        /// (InspectionReports.IsConclusive); one with RemoteVendorMarker a signer chain that a
        /// refreshed root store may still complete.
        /// </summary>
        internal bool TryAccept(string fileName, out string detail, out ModuleTrust role, SafeFileHandle image)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ModulePolicy));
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
                result = VerifySignature(full, image);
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
            disposed = true;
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
        /// WinVerifyTrust with no UI, no revocation check and only cached URL retrieval, so a scan
        /// never waits on the network.
        /// </summary>
        private static int VerifySignature(string path, SafeFileHandle image)
        {
            IntPtr name = Marshal.StringToHGlobalUni(path);
            IntPtr file = IntPtr.Zero;
            try
            {
                TrustFileInfo info = new TrustFileInfo
                {
                    Size = Marshal.SizeOf(typeof(TrustFileInfo)),
                    FilePath = name,
                    File = image == null ? IntPtr.Zero : image.DangerousGetHandle()
                };
                file = Marshal.AllocHGlobal(info.Size);
                Marshal.StructureToPtr(info, file, false);
                TrustData data = new TrustData
                {
                    Size = Marshal.SizeOf(typeof(TrustData)),
                    UiChoice = 2,
                    UnionChoice = 1,
                    FileInfo = file,
                    ProvFlags = 0x1000
                };
                Guid action = GenericVerifyV2;
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
            finally
            {
                if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(name);
            }
        }
    }
}
