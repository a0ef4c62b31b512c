/*
 * Wraps Windows kernel, ntdll and service-control calls that a client process uses to check who it
 * is dealing with: its own parent process, the server end of a named pipe, installed files,
 * process tokens and a service's configured image. The Require methods throw
 * UnauthorizedAccessException or Win32Exception on a mismatch, and the Try methods return false
 * instead. Several checks read a value twice around another step, such as process birth time or
 * token statistics, and reject any difference between the two reads. The methods share no state,
 * so callers must pass in the retained handles, pids, birth times and expected paths that each
 * check compares against.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol
{
    internal static class ClientNative
    {
        [DllImport("kernel32.dll")] internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] internal static extern uint GetCurrentProcessId();
        [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(SafeProcessHandle process, int kind, out BasicProcessInformation information, uint length, out uint returned);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetProcessId(SafeProcessHandle process);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref uint length);
        /// <summary>
        /// CreateFileW is bound under two names so its result marshals straight into either a
        /// SafePipeHandle or a SafeFileHandle, and each caller gets the handle type it disposes.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafePipeHandle CreatePipeFile(string path, uint access, uint share, IntPtr attributes, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateIdentityFile(string path, uint access, uint share, IntPtr attributes, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeInfo(SafePipeHandle pipe, out uint flags, out uint outBuffer, out uint inBuffer, out uint maximum);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CancelIoEx(SafePipeHandle pipe, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint session);
        /// <summary>
        /// DuplicateHandle is bound so the source and result are SafePipeHandle, while the process
        /// handles stay raw IntPtr values, such as the pseudo-handle from GetCurrentProcess.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DuplicateHandle", SetLastError = true)] internal static extern bool DuplicatePipe(IntPtr sourceProcess, SafePipeHandle source, IntPtr targetProcess, out SafePipeHandle duplicate, uint access, bool inherit, uint flags);
        /// <summary>
        /// Pack = 4 keeps each long on a 4-byte boundary, so Creation starts at offset 4 right
        /// after Attributes instead of being padded to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)] internal struct FileIdentity
        {
            internal uint Attributes; internal long Creation; internal long Access; internal long Write; internal uint Volume;
            internal uint SizeHigh; internal uint SizeLow; internal uint Links; internal uint IndexHigh; internal uint IndexLow;
            /// <summary>
            /// Same compares every field except Access, so two reads that differ only in
            /// last-access time still count as the same file.
            /// </summary>
            internal bool Same(FileIdentity other) { return Attributes == other.Attributes && Creation == other.Creation && Write == other.Write && Volume == other.Volume && SizeHigh == other.SizeHigh && SizeLow == other.SizeLow && Links == other.Links && IndexHigh == other.IndexHigh && IndexLow == other.IndexLow; }
        }
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileIdentity identity);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern ServiceHandle OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern ServiceHandle OpenService(ServiceHandle manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(IntPtr service);
        [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool QueryServiceStatusEx(ServiceHandle service, int level, out ServiceStatus status, uint bytes, out uint needed);
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true)] private static extern bool QueryServiceConfig(ServiceHandle service, IntPtr buffer, uint bytes, out uint needed);
        [DllImport("advapi32.dll", SetLastError = true)] internal static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeFileHandle token);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenThreadToken(IntPtr thread, uint access, bool openAsSelf, out SafeFileHandle token);
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)] private static extern bool GetTokenStatistics(SafeFileHandle token, int kind, out TokenStats value, uint bytes, out uint returned);
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)] private static extern bool GetTokenDword(SafeFileHandle token, int kind, out uint value, uint bytes, out uint returned);
        /// <summary>
        /// Holds handles from OpenSCManager and OpenService; zero and -1 count as invalid, and
        /// release goes through CloseServiceHandle.
        /// </summary>
        internal sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public ServiceHandle() : base(true) {}
            protected override bool ReleaseHandle() { return CloseServiceHandle(handle); }
        }
        /// <summary>
        /// A null, closed or invalid handle all fail; the error comes from the last Win32 call, so
        /// this must run directly after the call that produced the handle, or it reports an
        /// unrelated code.
        /// </summary>
        internal static void RequireHandle(SafeHandle handle) { if (handle == null || handle.IsClosed || handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        internal static string CanonicalImagePath(string value)
        {
            // Returns the input unchanged or throws. For example, C:\Program
            // Files\GarleRen\GarleRen Coordinator.exe passes: it has a drive colon at index 1, a
            // backslash at index 2, no later colon, and GetFullPath gives back the same text.
            // C:\a\..\GarleRen Coordinator.exe fails because GetFullPath collapses the dot
            // segments, and a UNC or relative path fails the index checks.
            if (String.IsNullOrEmpty(value) || value.Length > 240 || value.IndexOfAny(new char[] { '\r', '\n', '"' }) >= 0 || value.Length < 4 || value[1] != ':' || value[2] != '\\' || value.IndexOf(':', 2) >= 0 || !String.Equals(Path.GetFullPath(value), value, StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetFileName(value), "GarleRen Coordinator.exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Expected coordinator image path is not canonical.");
            return value;
        }
        internal static void RequireNoImpersonation()
        {
            // The token handle is disposed at once; only whether the open succeeded and the error
            // code matter.
            SafeFileHandle token; bool ok = OpenThreadToken(GetCurrentThread(), 8 /*TOKEN_QUERY*/, true, out token); int err = Marshal.GetLastWin32Error(); if (token != null) token.Dispose();
            // Passes only when the open fails with exactly that one error code; a successful open,
            // meaning the thread has its own token, or any other error is rejected.
            if (ok || err != 1008) throw new UnauthorizedAccessException("Impersonated peer inspection is not accepted.");
        }
        /// <summary>
        /// Process ids can be reused, so a pid and its creation time together name one process
        /// instance. The wait result must be the same value both before and after GetProcessTimes,
        /// and the handle's pid must match expectedPid.
        /// </summary>
        internal static ulong ProcessBirth(SafeProcessHandle handle, uint expectedPid)
        {
            long created, exited, kernel, user;
            if (handle == null || handle.IsInvalid || handle.IsClosed || WaitForSingleObject(handle, 0) != 258 || GetProcessId(handle) != expectedPid || !GetProcessTimes(handle, out created, out exited, out kernel, out user) || created <= 0 || WaitForSingleObject(handle, 0) != 258) throw new UnauthorizedAccessException("Retained process lifetime ended.");
            return (ulong)created;
        }
        internal static void RequireCurrentDirectParent(uint retainedParentPid, ulong retainedParentBirth)
        {
            RequireNoImpersonation(); uint childPid = GetCurrentProcessId();
            // Opens the current process by its own pid, so the birth and parent checks run on a
            // real SafeProcessHandle rather than a pseudo-handle.
            using (SafeProcessHandle child = OpenProcess(0x101000, false, childPid)) { RequireHandle(child); ulong childBirth = ProcessBirth(child, childPid); BasicProcessInformation information; uint returned; uint expected = (uint)Marshal.SizeOf(typeof(BasicProcessInformation));
                // The query must fill exactly the struct size. The child's birth is read again
                // afterwards and must equal the first read, or the whole check fails.
                if (NtQueryInformationProcess(child, 0, out information, expected, out returned) != 0 || returned != expected || !IsDirectParentObservation(retainedParentPid, retainedParentBirth, childPid, childBirth, information.InheritedFromUniqueProcessId.ToUInt64(), information.UniqueProcessId.ToUInt64()) || ProcessBirth(child, childPid) != childBirth) throw new UnauthorizedAccessException("Current process is not a direct child of the retained coordinator."); }
        }
        /// <summary>
        /// A pure comparison. Example: parent 100 born at 5000 and current 200 born at 6000, with
        /// observed parent 100 and current 200, gives true. If the retained parent birth were 7000,
        /// the recorded parent would be younger than this process, so a reused pid is rejected.
        /// </summary>
        internal static bool IsDirectParentObservation(uint parentPid, ulong parentBirth, uint currentPid, ulong currentBirth, ulong observedParent, ulong observedCurrent) { return parentPid != 0 && currentPid != 0 && parentPid != currentPid && parentBirth != 0 && currentBirth > parentBirth && observedCurrent == currentPid && observedParent == parentPid; }
        /// <summary>
        /// length goes in as the capacity and comes back as the characters written; a result that
        /// fills the whole buffer is treated as possibly truncated and rejected.
        /// </summary>
        internal static string ProcessImage(SafeProcessHandle handle) { StringBuilder value = new StringBuilder(32768); uint length = (uint)value.Capacity; if (!QueryFullProcessImageName(handle, 0, value, ref length) || length == 0 || length >= value.Capacity) throw new UnauthorizedAccessException("Process image identity unavailable."); return value.ToString(); }
        /// <summary>
        /// Opens an existing pipe (disposition 3) with no sharing, and the caller chooses the
        /// access. The handle is returned unchecked, so callers need RequireHandle next.
        /// </summary>
        internal static SafePipeHandle OpenClientPipe(string name, uint access) { return CreatePipeFile(name, access, 0, IntPtr.Zero, 3, 0x40000000 | 0x120000, IntPtr.Zero); }
        /// <summary>
        /// Accepts only when flag bit 4 is set and bit 1 is clear, the combination that the
        /// exception text ties to a local message pipe.
        /// </summary>
        internal static void RequireClientMessagePipe(SafePipeHandle pipe) { uint flags, outSize, inSize, maximum; if (!GetNamedPipeInfo(pipe, out flags, out outSize, out inSize, out maximum) || (flags & 4) == 0 || (flags & 1) != 0) throw new UnauthorizedAccessException("Local message pipe is required."); }
        internal static void CancelOwnedPipeIo(SafePipeHandle pipe)
        {
            RequireHandle(pipe);
            // A failed cancel with error 1168 is ignored; any other failure is raised as a
            // Win32Exception.
            if (!CancelIoEx(pipe, IntPtr.Zero)) { int error = Marshal.GetLastWin32Error(); if (error != 1168) throw new Win32Exception(error); }
        }
        /// <summary>
        /// The server's pid must equal expectedPid and its session id must be 0; a failed query on
        /// either also throws.
        /// </summary>
        internal static void RequirePipeServer(SafePipeHandle pipe, uint expectedPid) { RequireHandle(pipe); uint pid, session; if (!GetNamedPipeServerProcessId(pipe, out pid) || pid != expectedPid || !GetNamedPipeServerSessionId(pipe, out session) || session != 0) throw new UnauthorizedAccessException("Pipe server is not the retained SCM service."); }
        /// <summary>
        /// A directory open uses different access and sharing plus an extra flag. If RequireHandle
        /// throws, the handle is disposed before rethrowing so it does not leak; on success the
        /// caller owns it.
        /// </summary>
        internal static SafeFileHandle OpenIdentityFile(string path, bool directory) { SafeFileHandle result = CreateIdentityFile(path, directory ? 0x80U : 0x80000000U, directory ? 3U : 1U, IntPtr.Zero, 3, 0x200000U | (directory ? 0x02000000U : 0U), IntPtr.Zero); try { RequireHandle(result); return result; } catch { if (result != null) result.Dispose(); throw; } }
        internal static FileIdentity RequireCanonicalFile(SafeFileHandle handle, string expected, bool directory)
        {
            RequireHandle(handle); FileIdentity identity;
            // Attribute 0x400 is rejected, the 0x10 bit must agree with the requested kind, and a
            // file must have exactly one link, so a second hard-linked name to the same data
            // fails.
            if (!GetFileInformationByHandle(handle, out identity) || (identity.Attributes & 0x400) != 0 || ((identity.Attributes & 0x10) != 0) != directory || (!directory && identity.Links != 1)) throw new UnauthorizedAccessException("Installed file identity is not regular.");
            // The final path comes back with a \\?\ prefix that Substring(4) removes. For example,
            // \\?\C:\X\GarleRen Coordinator.exe becomes C:\X\GarleRen Coordinator.exe, which is
            // then compared case-insensitively with expected. A \\?\UNC\ form never matches a
            // drive path.
            StringBuilder value = new StringBuilder(32768); uint length = GetFinalPathNameByHandle(handle, value, (uint)value.Capacity, 0); string path = value.ToString(); if (length == 0 || length >= value.Capacity || !path.StartsWith(@"\\?\", StringComparison.Ordinal) || !String.Equals(path.Substring(4), expected, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Installed file path differs from its retained object.");
            return identity;
        }
        /// <summary>
        /// Keeps the three token values that later reads are compared against to confirm it is
        /// still the same token.
        /// </summary>
        internal struct TokenIdentity { internal ulong TokenId, ModifiedId, AuthenticationId; internal bool Same(TokenIdentity other) { return TokenId == other.TokenId && ModifiedId == other.ModifiedId && AuthenticationId == other.AuthenticationId; } }
        [StructLayout(LayoutKind.Sequential)] private struct TokenStats
        {
            /// <summary>
            /// Field order must match the native statistics layout; TryStats rejects any read whose
            /// size differs from this struct.
            /// </summary>
            internal ulong TokenId, AuthenticationId; internal long Expiration; internal int TokenType, ImpersonationLevel; internal uint DynamicCharged, DynamicAvailable, GroupCount, PrivilegeCount; internal ulong ModifiedId;
            /// <summary>
            /// Ignores Expiration, the dynamic charge fields and ImpersonationLevel when comparing
            /// two reads.
            /// </summary>
            internal bool Same(TokenStats other) { return TokenId == other.TokenId && AuthenticationId == other.AuthenticationId && ModifiedId == other.ModifiedId && TokenType == other.TokenType && GroupCount == other.GroupCount && PrivilegeCount == other.PrivilegeCount; }
        }
        internal static bool TrySystemToken(SafeProcessHandle process, out TokenIdentity identity)
        {
            // Opens with access 8, the TOKEN_QUERY value named elsewhere in this class. Any
            // exception inside returns false rather than escaping, and the token is disposed on
            // every path.
            identity = default(TokenIdentity); SafeFileHandle token; if (!OpenProcessToken(process, 8, out token)) { if (token != null) token.Dispose(); return false; } using (token) { try {
                // The owner must be the well-known LocalSystem SID. The WindowsIdentity built on
                // the raw handle is disposed before the token itself.
                TokenStats first, second; uint value, flag; if (!TryStats(token, out first)) return false; using (var owner = new WindowsIdentity(token.DangerousGetHandle())) { if (owner.User == null || owner.User.Value != "S-1-5-18") return false; }
                // Token classes 12, 26 and 29 must each read as 0, TokenType must be 1 and
                // AuthenticationId 999. Statistics read after these checks must match the first
                // read.
                if (!TryDword(token, 12, out value) || value != 0 || !TryDword(token, 26, out flag) || flag != 0 || !TryDword(token, 29, out flag) || flag != 0 || !TryStats(token, out second) || first.TokenType != 1 || first.AuthenticationId != 999 || first.TokenId == 0 || first.ModifiedId == 0 || !first.Same(second)) return false;
                identity = new TokenIdentity { TokenId = first.TokenId, ModifiedId = first.ModifiedId, AuthenticationId = first.AuthenticationId }; return true;
            } catch { return false; } }
        }
        internal static bool TryPrimaryTokenIdentity(SafeProcessHandle process, out TokenIdentity identity)
        {
            identity = default(TokenIdentity); SafeFileHandle token; if (!OpenProcessToken(process, 8, out token)) { if (token != null) token.Dispose(); return false; }
            // A lighter form of TrySystemToken: it does no owner or DWORD checks, accepts any
            // nonzero AuthenticationId, and still requires two matching statistics reads.
            using (token) { TokenStats first, second; if (!TryStats(token, out first) || !TryStats(token, out second) || !first.Same(second) || first.TokenType != 1 || first.TokenId == 0 || first.ModifiedId == 0 || first.AuthenticationId == 0) return false; identity = new TokenIdentity { TokenId = first.TokenId, ModifiedId = first.ModifiedId, AuthenticationId = first.AuthenticationId }; return true; }
        }
        /// <summary>
        /// Reads information class 10 and succeeds only when exactly the struct size is returned.
        /// </summary>
        private static bool TryStats(SafeFileHandle token, out TokenStats value) { uint returned; return GetTokenStatistics(token, 10, out value, (uint)Marshal.SizeOf(typeof(TokenStats)), out returned) && returned == Marshal.SizeOf(typeof(TokenStats)); }
        /// <summary>
        /// Succeeds only when the call reports exactly 4 bytes written.
        /// </summary>
        private static bool TryDword(SafeFileHandle token, int kind, out uint value) { uint returned; return GetTokenDword(token, kind, out value, 4, out returned) && returned == 4; }
        /// <summary>
        /// Nine uints in native order; the size passed to QueryServiceStatusEx has to equal this
        /// struct's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct ServiceStatus { internal uint Type, State, Controls, Win32Exit, SpecificExit, Checkpoint, WaitHint, ProcessId, Flags; }
        /// <summary>
        /// The pointer-sized fields let the layout, and the size passed in
        /// RequireCurrentDirectParent, follow the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct BasicProcessInformation { internal IntPtr Reserved1, PebBaseAddress, Reserved2a, Reserved2b; internal UIntPtr UniqueProcessId, InheritedFromUniqueProcessId; }
        /// <summary>
        /// The IntPtr string fields point back into the same buffer the struct was read from;
        /// ReadBoundedString checks each pointer against that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ServiceConfiguration { internal uint Type, StartType, ErrorControl; internal IntPtr BinaryPath, LoadOrderGroup; internal uint Tag; internal IntPtr Dependencies, StartName, DisplayName; }
        internal static bool TryServiceConfiguration(ServiceHandle service, out string image, out string account)
        {
            image = null; account = null; uint bytes;
            // The first call, with no buffer, must fail with error 122 and report the size it
            // needs. That size must lie between the struct size and 32768, or the method returns
            // false before allocating.
            if (QueryServiceConfig(service, IntPtr.Zero, 0, out bytes) || Marshal.GetLastWin32Error() != 122 || bytes < Marshal.SizeOf(typeof(ServiceConfiguration)) || bytes > 32768) return false;
            // The service type must be 16. A quoted path has its quotes stripped, and an unquoted
            // path containing a space is rejected. A CanonicalImagePath throw is caught as false,
            // and the buffer is freed in finally on every path.
            IntPtr buffer = Marshal.AllocHGlobal((int)bytes); try { uint returned; if (!QueryServiceConfig(service, buffer, bytes, out returned)) return false; ServiceConfiguration value = (ServiceConfiguration)Marshal.PtrToStructure(buffer, typeof(ServiceConfiguration)); if (value.Type != 16) return false; string raw = ReadBoundedString(buffer, bytes, value.BinaryPath); account = ReadBoundedString(buffer, bytes, value.StartName); if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"') raw = raw.Substring(1, raw.Length - 2); else if (raw.IndexOf(' ') >= 0) return false; image = CanonicalImagePath(raw); return true; } catch { return false; } finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// The pointer's offset in the buffer must be non-negative, even, and leave room for one
        /// UTF-16 unit, so a null pointer fails as a negative offset. The scan stops at the buffer
        /// end. Example: with 100 bytes and offset 90, at most 5 units are read, and if none of
        /// them is zero it throws.
        /// </summary>
        private static string ReadBoundedString(IntPtr data, uint bytes, IntPtr pointer) { long offset = pointer.ToInt64() - data.ToInt64(); if (offset < 0 || (ulong)offset > (ulong)bytes - 2 || (offset & 1) != 0) throw new InvalidDataException(); int maximum = checked((int)bytes - (int)offset) / 2; int length = 0; for (; length < maximum && Marshal.ReadInt16(pointer, length * 2) != 0; length++) { } if (length == maximum) throw new InvalidDataException(); return Marshal.PtrToStringUni(pointer, length); }
    }
}
