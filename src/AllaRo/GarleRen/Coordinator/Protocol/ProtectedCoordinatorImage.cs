using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// One role's image as its signed catalogue describes it: where it must lie in the installed
    /// generation, its size and SHA-256, and the caller's retained signer.
    /// </summary>
    public sealed class ProtectedCoordinatorImage
    {
        private readonly string sha256;
        private readonly long size;
        private readonly CoordinatorImageVerifier retainedSigner;
        // Write, delete and ownership rights (including generic write and all).
        private const int WriteRights = 0x2 | 0x4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x40000 | 0x80000 | 0x10000000 | 0x40000000;
        private static readonly SecurityIdentifier[] TrustedOwners = { new SecurityIdentifier("S-1-5-18"), new SecurityIdentifier("S-1-5-32-544"),
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") };
        [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeFileHandle ReOpenFile(SafeFileHandle original, uint access, uint share, uint flags);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetKernelObjectSecurity(SafeFileHandle handle, uint information, byte[] descriptor, uint length, out uint needed);

        public string ExpectedImagePath { get; private set; }

        private ProtectedCoordinatorImage(string path, string sha256, long size, CoordinatorImageVerifier retainedSigner)
        {
            ExpectedImagePath = path; this.sha256 = sha256; this.size = size; this.retainedSigner = retainedSigner;
        }

        /// <summary>
        /// The arguments come from a catalogue whose signature was verified. The product version is
        /// already pinned there by the caller.
        /// </summary>
        internal static ProtectedCoordinatorImage CreateForAuthenticatedGeneration(OwnedProtectedImageRole role, string generation, string productVersion,
            string sha256, long size, CoordinatorImageVerifier retainedSigner)
        {
            if (retainedSigner == null) throw new ArgumentNullException("retainedSigner");
            return new ProtectedCoordinatorImage(Path.Combine(GetProgramFilesX64(), "GarleRen", "generations", generation, RoleFileName(role)), sha256, size, retainedSigner);
        }

        /// <summary>
        /// The path must be this role's catalogued place, the retained file must have the catalogued
        /// size and digest, and the retained signer must accept it.
        /// </summary>
        public bool Verify(string canonicalImagePath, SafeFileHandle retainedImage)
        {
            return String.Equals(canonicalImagePath, ExpectedImagePath, StringComparison.OrdinalIgnoreCase) &&
                OwnedInstalledGeneration.VerifyRetainedDigest(retainedImage, (ulong)size, sha256) && retainedSigner(canonicalImagePath, retainedImage);
        }

        /// <summary>
        /// The 64-bit Program Files from the 64-bit registry view, so a 32-bit process and the
        /// caller's environment cannot redirect it.
        /// </summary>
        internal static string GetProgramFilesX64()
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion"))
            {
                string value = key == null ? null : key.GetValue("ProgramFilesDir") as string;
                if (String.IsNullOrEmpty(value)) throw new UnauthorizedAccessException("Program Files location is unavailable.");
                return value;
            }
        }

        internal static string RoleFileName(OwnedProtectedImageRole role)
        {
            if (!Enum.IsDefined(typeof(OwnedProtectedImageRole), role)) throw new ArgumentOutOfRangeException("role");
            return role == OwnedProtectedImageRole.AntiCheat ? AntiCheatLaunchContract.BootstrapperEntry : VerifiedGenerationCatalog.RequiredNames[(int)role];
        }

        /// <summary>
        /// One folder name of 1 to 64 ASCII letters, digits, '.', '_' or '-', starting and ending
        /// with a letter or digit.
        /// </summary>
        internal static bool IsCanonicalGeneration(string value)
        {
            if (String.IsNullOrEmpty(value) || value.Length > 64 || !Alphanumeric(value[0]) || !Alphanumeric(value[value.Length - 1])) return false;
            foreach (char c in value) if (!Alphanumeric(c) && c != '.' && c != '_' && c != '-') return false;
            return true;
        }

        private static bool Alphanumeric(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'); }

        internal static SafeFileHandle OpenDirectory(string path) { return ClientNative.OpenIdentityFile(path, true); }

        /// <summary>
        /// The owner must be SYSTEM, Administrators or TrustedInstaller, and no one else may be
        /// allowed to write. An ancestor outside GarleRen may still let others add a file or
        /// folder (the drive root lets users add folders).
        /// </summary>
        internal static bool VerifyStorageSecurity(SafeFileHandle handle, bool ancestor)
        {
            // Pinned directories are held without READ_CONTROL, so the same object is reopened
            // for it (backup semantics) instead of being looked up again by path.
            using (SafeFileHandle control = ReOpenFile(handle, 0x20000, 7, 0x02000000))
            {
                uint needed;
                // OWNER (1) and DACL (4); the first call only learns the size.
                if (control.IsInvalid || GetKernelObjectSecurity(control, 5, null, 0, out needed) || needed == 0 || needed > 65536) return false;
                byte[] buffer = new byte[needed];
                if (!GetKernelObjectSecurity(control, 5, buffer, needed, out needed)) return false;
                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(buffer, 0);
                if (!Trusted(descriptor.Owner) || descriptor.DiscretionaryAcl == null) return false;
                int forbidden = ancestor ? WriteRights & ~0x6 : WriteRights;
                foreach (GenericAce ace in descriptor.DiscretionaryAcl)
                {
                    if ((ace.AceFlags & AceFlags.InheritOnly) != 0) continue;
                    CommonAce common = ace as CommonAce;
                    if (common == null) return false;
                    if (common.AceQualifier == AceQualifier.AccessAllowed && !Trusted(common.SecurityIdentifier) && (common.AccessMask & forbidden) != 0) return false;
                }
                return true;
            }
        }

        private static bool Trusted(SecurityIdentifier sid) { return sid != null && Array.IndexOf(TrustedOwners, sid) >= 0; }

        /// <summary>
        /// The same directory object: volume, file index and creation time. Write time, size and
        /// attributes of a directory change with its contents.
        /// </summary>
        internal static bool SameDirectoryObject(ClientNative.FileIdentity pinned, ClientNative.FileIdentity current)
        {
            return pinned.Volume == current.Volume && pinned.IndexHigh == current.IndexHigh && pinned.IndexLow == current.IndexLow && pinned.Creation == current.Creation;
        }
    }
}
