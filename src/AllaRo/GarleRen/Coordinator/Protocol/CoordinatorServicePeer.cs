using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// The running coordinator service as captured once: its SCM entry, process (pid and birth),
    /// LocalSystem token, retained image file and, once bound, a duplicate of the client pipe.
    /// Every check compares the live service against that capture.
    /// </summary>
    internal sealed class CoordinatorServicePeer : IDisposable
    {
        private readonly object sync = new object();
        private readonly string image;
        private ClientNative.ServiceHandle manager, service;
        private SafeProcessHandle process;
        private SafeFileHandle retainedImage;
        private SafePipeHandle pipe;
        private uint pid;
        private ulong birth;
        private ClientNative.TokenIdentity token;
        private ClientNative.FileIdentity imageIdentity;
        private bool admissionRetired, retirementClose, disposed;

        public Guid BootEpoch { get; private set; }

        private CoordinatorServicePeer(string image) { this.image = image; }

        public static CoordinatorServicePeer Capture(string expectedServiceImage, CoordinatorImageVerifier verifier)
        {
            if (verifier == null) throw new ArgumentNullException("verifier");
            CoordinatorServicePeer peer = new CoordinatorServicePeer(ClientNative.CanonicalImagePath(expectedServiceImage));
            try
            {
                ClientNative.RequireNoImpersonation();
                // SC_MANAGER_CONNECT; SERVICE_QUERY_CONFIG | SERVICE_QUERY_STATUS.
                peer.manager = ClientNative.OpenSCManager(null, null, 1u); ClientNative.RequireHandle(peer.manager);
                peer.service = ClientNative.OpenService(peer.manager, "GarleRenCoordinator", 5u); ClientNative.RequireHandle(peer.service);
                peer.pid = peer.RunningPid();
                peer.process = ClientNative.OpenProcess(0x00101000u, false, peer.pid); ClientNative.RequireHandle(peer.process);
                peer.birth = ClientNative.ProcessBirth(peer.process, peer.pid);
                if (!ClientNative.TrySystemToken(peer.process, out peer.token) ||
                    !String.Equals(ClientNative.ProcessImage(peer.process), peer.image, StringComparison.OrdinalIgnoreCase)) throw Rejected();
                // The image stays open with read sharing only, so the verified file cannot be
                // rewritten or replaced while the peer is held.
                peer.retainedImage = ClientNative.OpenIdentityFile(peer.image, false);
                peer.imageIdentity = ClientNative.RequireCanonicalFile(peer.retainedImage, peer.image, false);
                if (!verifier(peer.image, peer.retainedImage)) throw Rejected();
                byte[] seed = new byte[28];
                BitConverter.GetBytes(peer.pid).CopyTo(seed, 0); BitConverter.GetBytes(peer.birth).CopyTo(seed, 4);
                BitConverter.GetBytes(peer.token.TokenId).CopyTo(seed, 12); BitConverter.GetBytes(peer.token.AuthenticationId).CopyTo(seed, 20);
                using (SHA256 sha = SHA256.Create()) { byte[] digest = sha.ComputeHash(seed); Array.Resize(ref digest, 16); peer.BootEpoch = new Guid(digest); }
                peer.RequireCurrent();
                return peer;
            }
            catch { peer.Dispose(); throw; }
        }

        public void RequireCurrent() { lock (sync) RequireCurrentCore(); }

        private void RequireCurrentCore()
        {
            if (disposed) throw new ObjectDisposedException("CoordinatorServicePeer");
            ClientNative.RequireNoImpersonation();
            ClientNative.TokenIdentity current;
            // A restart shows as another pid or birth, a replacement as another configured image,
            // token or image file object.
            if (RunningPid() != pid || ClientNative.ProcessBirth(process, pid) != birth ||
                !ClientNative.TrySystemToken(process, out current) || !token.Same(current) ||
                !imageIdentity.Same(ClientNative.RequireCanonicalFile(retainedImage, image, false))) throw Rejected();
            // After the claimed retirement close the service has closed its end, and the pipe can
            // no longer be asked; BeginWorkerRetirementClose asked it just before the claim.
            if (pipe != null && !retirementClose) ClientNative.RequirePipeServer(pipe, pid);
        }

        /// <summary>
        /// Running (4) as its own process (16), still configured with the captured image under
        /// LocalSystem.
        /// </summary>
        private uint RunningPid()
        {
            ClientNative.ServiceStatus status; uint needed; string configured, account;
            if (!ClientNative.QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf(typeof(ClientNative.ServiceStatus)), out needed) ||
                status.State != 4 || status.Type != 16 || status.ProcessId == 0 ||
                !ClientNative.TryServiceConfiguration(service, out configured, out account) ||
                !String.Equals(configured, image, StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase)) throw Rejected();
            return status.ProcessId;
        }

        /// <summary>
        /// The pipe's server must be the captured service; a duplicate is kept so later checks can
        /// ask the same pipe again after its stream owns the original.
        /// </summary>
        public void BindPipe(SafePipeHandle handle)
        {
            lock (sync)
            {
                if (pipe != null) throw new InvalidOperationException("Coordinator pipe is already bound.");
                RequireCurrentCore();
                ClientNative.RequirePipeServer(handle, pid);
                SafePipeHandle duplicate;
                // DUPLICATE_SAME_ACCESS
                if (!ClientNative.DuplicatePipe(ClientNative.GetCurrentProcess(), handle, ClientNative.GetCurrentProcess(), out duplicate, 0, false, 2))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (duplicate != null) duplicate.Dispose();
                    throw new Win32Exception(error);
                }
                pipe = duplicate;
                RequireCurrentCore();
            }
        }

        /// <summary>
        /// Drops the retained duplicate so disposing the stream closes the pipe at once.
        /// </summary>
        public void ReleasePipeForRetirement()
        {
            lock (sync) { if (pipe != null) { pipe.Dispose(); pipe = null; } }
        }

        public void RequireDirectParentOfCurrentProcess()
        {
            lock (sync) { RequireCurrentCore(); ClientNative.RequireCurrentDirectParent(pid, birth); RequireCurrentCore(); }
        }

        public void RetireWorkerAdmission() { lock (sync) admissionRetired = true; }

        /// <summary>
        /// Active use ends with admission (CoordinatorRetiringException); retained cleanup
        /// (active false) goes on while the service is current.
        /// </summary>
        public void RequireWorkerLifetime(bool active)
        {
            lock (sync)
            {
                RequireCurrentCore();
                if (active && admissionRetired) throw new CoordinatorRetiringException();
            }
        }

        public void RequireImage(ProtectedCoordinatorImage expected)
        {
            lock (sync)
            {
                RequireCurrentCore();
                // Verify also requires the catalogued path.
                if (!expected.Verify(image, retainedImage)) throw Rejected();
            }
        }

        /// <summary>
        /// Claims the final close once; it also ends admission.
        /// </summary>
        public void BeginWorkerRetirementClose()
        {
            lock (sync)
            {
                if (retirementClose) throw new InvalidOperationException("Worker retirement close is already claimed.");
                RequireCurrentCore();
                admissionRetired = true; retirementClose = true;
            }
        }

        public void RequireWorkerRetirementClose()
        {
            lock (sync)
            {
                if (!retirementClose) throw new InvalidOperationException("Worker retirement close was not claimed.");
                RequireCurrentCore();
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                if (pipe != null) pipe.Dispose();
                if (retainedImage != null) retainedImage.Dispose();
                if (process != null) process.Dispose();
                if (service != null) service.Dispose();
                if (manager != null) manager.Dispose();
            }
        }

        private static UnauthorizedAccessException Rejected() { return new UnauthorizedAccessException("Coordinator service is not the captured SCM service."); }
    }

    public sealed class CoordinatorRetiringException : Exception { public CoordinatorRetiringException() : base("Coordinator worker admission is retiring.") { } }

    internal static class WindowsUiPeerBinding
    {
        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)] private static extern bool GetTokenGroups(SafeFileHandle token, int kind, IntPtr buffer, uint bytes, out uint returned);
        [StructLayout(LayoutKind.Sequential)] private struct SidAndAttributes { internal IntPtr Sid; internal uint Attributes; }

        /// <summary>
        /// The one token group marked SE_GROUP_LOGON_ID (0xC0000000); none, several, or any
        /// failure to read gives false.
        /// </summary>
        internal static bool TryGetExpectedLogonSid(SafeProcessHandle process, out string logonSid)
        {
            logonSid = null; SafeFileHandle token;
            if (!ClientNative.OpenProcessToken(process, 8 /*TOKEN_QUERY*/, out token)) { if (token != null) token.Dispose(); return false; }
            using (token)
            {
                // TokenGroups (2): the first call only learns the size, as in TryServiceConfiguration.
                uint bytes;
                if (GetTokenGroups(token, 2, IntPtr.Zero, 0, out bytes) || Marshal.GetLastWin32Error() != 122 || bytes < IntPtr.Size || bytes > 65536) return false;
                IntPtr buffer = Marshal.AllocHGlobal((int)bytes);
                try
                {
                    uint returned; if (!GetTokenGroups(token, 2, buffer, bytes, out returned)) return false;
                    // The array follows the count at pointer alignment.
                    int count = Marshal.ReadInt32(buffer), size = Marshal.SizeOf(typeof(SidAndAttributes)); string found = null;
                    if (count < 0 || IntPtr.Size + (long)count * size > bytes) return false;
                    for (int index = 0; index < count; index++)
                    {
                        SidAndAttributes group = (SidAndAttributes)Marshal.PtrToStructure(buffer + IntPtr.Size + index * size, typeof(SidAndAttributes));
                        if ((group.Attributes & 0xC0000000u) != 0xC0000000u) continue;
                        if (found != null) return false;
                        found = new SecurityIdentifier(group.Sid).Value;
                    }
                    logonSid = found; return found != null;
                }
                catch { return false; }
                finally { Marshal.FreeHGlobal(buffer); }
            }
        }
    }
}
