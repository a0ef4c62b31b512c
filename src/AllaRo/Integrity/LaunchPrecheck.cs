using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Integrity
{
    /// <summary>
    /// The start and launch gate on the process token: the launcher refuses to run elevated or
    /// above medium integrity. A token that cannot be read fails the gate.
    /// </summary>
    internal static class LaunchPrecheck
    {
        // The numeric values go into the failure report.
        internal enum PrecheckFailure
        {
            None = 0,
            Elevated = 1,
            Integrity = 2,
            Token = 3
        }

        private const int TokenElevation = 20;
        private const int TokenIntegrityLevel = 25;
        private const int MediumIntegrityRid = 0x2000;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnLength);

        [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

        [DllImport("advapi32.dll")]
        private static extern IntPtr GetSidSubAuthority(IntPtr sid, int index);

        internal static bool Passes(out PrecheckFailure failure)
        {
            failure = PrecheckFailure.Token;
            int elevated;
            int rid;
            if (!TryReadToken(TokenElevation, out elevated) || !TryReadIntegrity(out rid))
                return false;
            if (elevated != 0)
            {
                failure = PrecheckFailure.Elevated;
                return false;
            }
            // High and System integrity without elevation (UAC off, a service account) are refused
            // as well; Low and Medium pass.
            if (rid > MediumIntegrityRid)
            {
                failure = PrecheckFailure.Integrity;
                return false;
            }
            failure = PrecheckFailure.None;
            return true;
        }

        /// <summary>Reads one 32-bit value of the current process token (TOKEN_INFORMATION_CLASS).</summary>
        internal static bool TryReadToken(int informationClass, out int value)
        {
            value = 0;
            IntPtr buffer = Marshal.AllocHGlobal(4);
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    int length;
                    if (!GetTokenInformation(identity.Token, informationClass, buffer, 4, out length))
                        return false;
                    value = Marshal.ReadInt32(buffer);
                    return true;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static bool TryReadIntegrity(out int rid)
        {
            rid = 0;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    int length;
                    GetTokenInformation(identity.Token, TokenIntegrityLevel, IntPtr.Zero, 0, out length);
                    if (length <= 0)
                        return false;
                    IntPtr buffer = Marshal.AllocHGlobal(length);
                    try
                    {
                        if (!GetTokenInformation(identity.Token, TokenIntegrityLevel, buffer, length, out length))
                            return false;
                        // TOKEN_MANDATORY_LABEL starts with the label SID; its last sub-authority is
                        // the integrity RID.
                        IntPtr sid = Marshal.ReadIntPtr(buffer);
                        int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                        if (count == 0)
                            return false;
                        rid = Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1));
                        return true;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
