using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Integrity {
    // The Authenticode trust check of an image: by path for the downloaded installer, and on the
    // retained handle as the coordinator image verifier, so the bytes checked are the bytes held.
    internal static class CoordinatorImage {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFileInfo {
            internal int Size;
            internal string FilePath;
            internal IntPtr File;
            internal IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TrustData {
            internal int Size;
            internal IntPtr PolicyCallbackData, SipClientData;
            internal int UiChoice, RevocationChecks, UnionChoice;
            internal IntPtr FileInfo;
            internal int StateAction;
            internal IntPtr StateData, UrlReference;
            internal int ProviderFlags, UiContext;
            internal IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        internal static bool IsTrusted(string path) {
            try { return Verify(Path.GetFullPath(path), null); } catch { return false; }
        }

        // A null handle lets the check open the file by its path.
        internal static bool Verify(string canonicalImagePath, SafeFileHandle retainedImage) {
            if (string.IsNullOrEmpty(canonicalImagePath) || (retainedImage != null && (retainedImage.IsInvalid || retainedImage.IsClosed))) return false;
            try { return Verdict(canonicalImagePath, retainedImage, 0) == 0; } catch { return false; }
        }

        // The WinVerifyTrust result itself; it throws where wintrust cannot be called. ModulePolicy
        // passes 0x1000 (cache-only URL retrieval) as providerFlags, so a scan never waits on the network.
        internal static int Verdict(string canonicalImagePath, SafeFileHandle retainedImage, int providerFlags) {
            bool added = false;
            IntPtr file = IntPtr.Zero;
            try {
                if (retainedImage != null) retainedImage.DangerousAddRef(ref added);
                TrustFileInfo info = new TrustFileInfo {
                    Size = Marshal.SizeOf(typeof(TrustFileInfo)), FilePath = canonicalImagePath,
                    File = added ? retainedImage.DangerousGetHandle() : IntPtr.Zero
                };
                file = Marshal.AllocHGlobal(info.Size);
                Marshal.StructureToPtr(info, file, false);
                // No UI, no revocation check, a file subject; the state is closed after the verdict.
                TrustData data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, FileInfo = file, ProviderFlags = providerFlags, StateAction = 1 };
                Guid action = GenericVerifyV2;
                int verdict = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                data.StateAction = 2;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return verdict;
            } finally {
                if (file != IntPtr.Zero) { Marshal.DestroyStructure(file, typeof(TrustFileInfo)); Marshal.FreeHGlobal(file); }
                if (added) retainedImage.DangerousRelease();
            }
        }
    }
}
