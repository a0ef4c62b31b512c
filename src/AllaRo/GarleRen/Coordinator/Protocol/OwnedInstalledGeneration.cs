/*
 * Verifies an installed generation folder and keeps it open so the calling process can go on
 * relying on it. A factory first fixes an owner: either the current process or the coordinator
 * service registered with the service manager. CaptureFiles then derives the generation folder
 * from that owner's image path and holds handles on every directory from the drive root down. It
 * reads the catalog and checks it with VerifiedGenerationCatalog.Verify, pins the nested
 * directories the catalog implies, matches the folder's contents against the catalog, and opens,
 * sizes and hashes each present entry. All handles stay open until Dispose. RequireCurrent, also
 * run by both property getters, repeats these checks under one lock and closes the object for good
 * on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using GarleRen.Security;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol {
public sealed class OwnedInstalledGeneration : IDisposable {
    public const string CatalogFileName = "generation.catalog";
    public const string ExpectedProductVersion = "3.2.5.0";
    /// <summary>
    /// Guards all mutable state; every public member takes it before checking or closing.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Filled root first by PinAncestors, then by PinNestedDirectories; CloseCore releases the
    /// handles in reverse order.
    /// </summary>
    private readonly List<DirectoryPin> directories = new List<DirectoryPin>();
    /// <summary>
    /// Relative directory names using '/'; ordinal sorting puts a parent such as "a" before "a/b",
    /// so parents are opened first.
    /// </summary>
    private readonly SortedSet<string> nestedDirectories = new SortedSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by catalog entry name plus CatalogFileName itself, which is why RequireStorage demands
    /// at least two pins.
    /// </summary>
    private readonly Dictionary<string, FilePin> files = new Dictionary<string, FilePin>(StringComparer.Ordinal);
    private VerifiedGenerationCatalog catalog;
    private CoordinatorServicePeer service;
    private SafeProcessHandle worker;
    /// <summary>
    /// Process id, start time and image path captured at creation; RequireOwner compares them again
    /// to detect a reused id or a replaced image.
    /// </summary>
    private uint workerPid;
    private ulong workerBirth;
    private string workerPath;
    private string generationDirectory;
    /// <summary>
    /// Once set by CloseCore, every later check throws; no member clears it.
    /// </summary>
    private bool closed;
    [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveType(string root);
    [DllImport("kernel32.dll", EntryPoint = "GetFileType")]
    private static extern uint GetFileType(SafeFileHandle file);
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationByHandle(SafeFileHandle file, IntPtr volumeName, uint volumeNameSize, IntPtr volumeSerial,
        IntPtr maxName, IntPtr flags, StringBuilder fileSystem, uint fileSystemSize);
    [DllImport("kernel32.dll", EntryPoint = "SetFilePointerEx", SetLastError = true)]
    private static extern bool SetFilePointerEx(SafeFileHandle file, long distance, out long position, uint origin);
    /// <summary>
    /// Instances come only from the factories, which dispose a partly built object before
    /// rethrowing.
    /// </summary>
    private OwnedInstalledGeneration() { }
    /// <summary>
    /// Each read re-verifies owner and storage, so a getter can throw and leave the object closed.
    /// </summary>
    public VerifiedGenerationCatalog Catalog { get { lock (sync) { RequireCurrentOrClose(); return catalog; } } }
    public string GenerationDirectory { get { lock (sync) { RequireCurrentOrClose(); return generationDirectory; } } }
    public static OwnedInstalledGeneration FromCurrentWorker(CoordinatorImageVerifier retainedSigner) {
        return FromCurrentComponent(OwnedProtectedImageRole.SessionWorker, retainedSigner);
    }
    /// <summary>
    /// Only SessionWorker, Host and Guard are accepted; CoreProgram and ChildLauncher pass too
    /// because they share Host's value.
    /// </summary>
    public static OwnedInstalledGeneration FromCurrentComponent(OwnedProtectedImageRole role, CoordinatorImageVerifier retainedSigner) {
        if (retainedSigner == null) { throw new ArgumentNullException("retainedSigner"); }
        switch (role) {
        case OwnedProtectedImageRole.SessionWorker:
        case OwnedProtectedImageRole.Host:
        case OwnedProtectedImageRole.Guard: break;
        default: throw new ArgumentOutOfRangeException("role");
        }
        OwnedInstalledGeneration value = new OwnedInstalledGeneration();
        try {
            ClientNative.RequireNoImpersonation();
            value.workerPid = ClientNative.GetCurrentProcessId();
            // The handle stays open so RequireOwner can later compare start time and image path
            // against this same process.
            value.worker = ClientNative.OpenProcess(0x00101000, false, value.workerPid);
            ClientNative.RequireHandle(value.worker);
            value.workerBirth = ClientNative.ProcessBirth(value.worker, value.workerPid);
            value.workerPath = ClientNative.ProcessImage(value.worker);
            // The process's own image path must be the role's file directly inside a generation
            // folder, or CaptureFiles rejects it.
            value.CaptureFiles(value.workerPath, role, retainedSigner);
            // A full check runs before the caller gets the object; if it fails, the catch below
            // disposes it.
            value.RequireCurrent();
            return value;
        } catch {
            value.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Takes the candidate path from the registered service's configuration and accepts it only
    /// when the service runs as LocalSystem.
    /// </summary>
    public static OwnedInstalledGeneration FromInstalledCoordinator(CoordinatorImageVerifier retainedSigner) {
        if (retainedSigner == null) { throw new ArgumentNullException("retainedSigner"); }
        OwnedInstalledGeneration value = new OwnedInstalledGeneration();
        try {
            ClientNative.RequireNoImpersonation();
            string candidate, account; ProtectedCoordinatorImage image;
            using (ClientNative.ServiceHandle manager = ClientNative.OpenSCManager(null, null, 1u)) {
                ClientNative.RequireHandle(manager);
                using (ClientNative.ServiceHandle service = ClientNative.OpenService(manager, "GarleRenCoordinator", 1u)) {
                    ClientNative.RequireHandle(service);
                    if (!ClientNative.TryServiceConfiguration(service, out candidate, out account) || !String.Equals(account, "LocalSystem",
                        StringComparison.OrdinalIgnoreCase)) { throw Rejected(); }
                }
            }
            value.CaptureFiles(candidate, OwnedProtectedImageRole.Coordinator, retainedSigner);
            // The owner here is the live service peer, checked against the catalog's coordinator
            // image, so worker stays null and RequireOwner checks the service only.
            image = value.catalog.GetProtectedImage(OwnedProtectedImageRole.Coordinator, retainedSigner);
            value.service = CoordinatorServicePeer.Capture(image.ExpectedImagePath, new CoordinatorImageVerifier(image.Verify));
            value.RequireCurrent();
            return value;
        } catch { value.Dispose(); throw; }
    }
    /// <summary>
    /// The order is required: OpenFile needs directories[0] for its volume check, nested
    /// directories come from the verified catalog, and the inventory must pass before entries are
    /// opened.
    /// </summary>
    private void CaptureFiles(string candidate, OwnedProtectedImageRole role, CoordinatorImageVerifier retainedSigner) {
        string programFiles = ProtectedCoordinatorImage.GetProgramFilesX64();
        string generation;
        // Also sets the generationDirectory field through the out argument.
        if (!TryGenerationCandidate(candidate, role, programFiles, out generation, out generationDirectory)) { throw Rejected(); }
        PinAncestors(programFiles);
        string catalogPath = Path.Combine(generationDirectory, CatalogFileName);
        // The limit of 65792 matches ReadRetainedBytes' upper bound, so an oversized catalog is
        // refused when it is opened.
        FilePin catalogPin = OpenFile(catalogPath, 65792);
        // Added before verification so that Dispose releases the catalog handle if any later step
        // throws.
        files.Add(CatalogFileName, catalogPin);
        // The checked cast throws OverflowException if the file size does not fit in an int.
        byte[] bytes = ReadRetainedBytes(catalogPin.Handle, checked((int)Size(catalogPin.Identity)));
        try { catalog = VerifiedGenerationCatalog.Verify(bytes); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
        // The generation id taken from the path must equal the catalog's own, and the product
        // version must match exactly.
        if (!String.Equals(catalog.Generation, generation, StringComparison.Ordinal) || !String.Equals(catalog.ProductVersion,
            ExpectedProductVersion, StringComparison.Ordinal)) { throw Rejected(); }
        PinNestedDirectories();
        RequireInventory();
        foreach (GenerationCatalogEntry entry in catalog.Entries.Values) {
            // Entries marked absent have no file to open; RequireInventory has already confirmed
            // they are missing.
            if (entry.MustBeAbsent) { continue; }
            string path = Path.Combine(generationDirectory, entry.Name.Replace('/', Path.DirectorySeparatorChar));
            // Passing entry.Size as the limit rejects a larger file at open; the exact size and
            // digest are checked next.
            FilePin pin = OpenFile(path, checked((long)entry.Size));
            try {
                if (Size(pin.Identity) != entry.Size || !VerifyRetainedDigest(pin.Handle, entry.Size, entry.Sha256)) { throw Rejected(); }
                OwnedProtectedImageRole admitted;
                // Entries that are role images are also checked by that role's protected-image
                // verifier, using the retained handle.
                if (TryRole(entry.Name, out admitted) && !catalog.GetProtectedImage(admitted, retainedSigner).Verify(path, pin.Handle)) { throw Rejected(); }
                // Setting pin to null hands ownership to files, so the finally block disposes only
                // a pin that was not stored.
                files.Add(entry.Name, pin); pin = null;
            } finally { if (pin != null) { pin.Handle.Dispose(); } }
        }
        RequireStorage();
    }
    /// <summary>
    /// Accepts only "&lt;programFiles&gt;\GarleRen\generations\&lt;id&gt;\&lt;role file&gt;" in
    /// canonical full form. For example, "C:\Program Files\GarleRen\generations\g1\&lt;role
    /// file&gt;" yields generation "g1" when "g1" is canonical. Any exception counts as rejection.
    /// </summary>
    internal static bool TryGenerationCandidate(string candidate, OwnedProtectedImageRole role, string programFiles,
        out string generation, out string directory) {
        generation = null; directory = null;
        try {
            // A one-character candidate makes IndexOf(':', 2) throw, which the catch turns into
            // false. A colon after index 1 is refused, and the path must equal its own full form,
            // which rules out relative paths and ".." segments.
            if (String.IsNullOrEmpty(candidate) || candidate.Length > 240 || String.IsNullOrEmpty(programFiles) ||
                candidate.IndexOf('/') >= 0 || candidate.IndexOf(':', 2) >= 0 || !String.Equals(Path.GetFullPath(candidate), candidate,
                StringComparison.OrdinalIgnoreCase)) { return false; }
            string generationsRoot = Path.Combine(programFiles, "GarleRen", "generations");
            string prefix = generationsRoot + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return false; }
            string relative = candidate.Substring(prefix.Length);
            int slash = relative.IndexOf(Path.DirectorySeparatorChar);
            // There must be exactly one separator after the prefix: "g1\file" has slash 2 and
            // passes, "g1\sub\file" fails, and "\file" gives slash 0 and fails.
            if (slash < 1 || slash != relative.LastIndexOf(Path.DirectorySeparatorChar) || !String.Equals(relative.Substring(slash + 1),
                ProtectedCoordinatorImage.RoleFileName(role), StringComparison.Ordinal)) { return false; }
            string id = relative.Substring(0, slash);
            if (!ProtectedCoordinatorImage.IsCanonicalGeneration(id) || id.Contains("..")) { return false; }
            generation = id; directory = Path.Combine(generationsRoot, id); return true;
        } catch { return false; }
    }
    /// <summary>
    /// Opens every directory from the drive root down to the generation folder, root first. Only a
    /// fixed drive is accepted, the first pinned directory must be on NTFS, and all others must
    /// share its volume. Paths outside GarleRen are checked with the ancestor rule.
    /// </summary>
    private void PinAncestors(string programFiles) {
        if (GetDriveType(Path.GetPathRoot(generationDirectory)) != 3) { throw Rejected(); }
        string managedRoot = Path.Combine(programFiles, "GarleRen");
        Stack<string> chain = new Stack<string>();
        // For "C:\A\B" this pushes "C:\A\B", "C:\A" and "C:\"; GetDirectoryName of the root
        // returns null and ends the loop, and popping then yields the root first.
        for (string path = generationDirectory; !String.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) { chain.Push(path); }
        uint volume = 0;
        while (chain.Count != 0) {
            string path = chain.Pop();
            SafeFileHandle handle = ProtectedCoordinatorImage.OpenDirectory(path);
            try {
                // True for directories above the managed root, such as the Program Files folder;
                // the flag picks the rule VerifyStorageSecurity applies and is stored for later
                // re-checks.
                bool ancestor = !String.Equals(path, managedRoot, StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith(managedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                ClientNative.FileIdentity identity = ClientNative.RequireCanonicalFile(handle, path, true);
                if (!ProtectedCoordinatorImage.VerifyStorageSecurity(handle, ancestor)) { throw Rejected(); }
                // The first directory popped is the drive root, and its volume becomes the
                // reference for every later directory and file.
                if (directories.Count == 0) {
                    volume = identity.Volume;
                    StringBuilder filesystem = new StringBuilder(32);
                    if (!GetVolumeInformationByHandle(handle, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, filesystem,
                        (uint)filesystem.Capacity) || filesystem.ToString() != "NTFS") { throw Rejected(); }
                } else if (identity.Volume != volume) { throw Rejected(); }
                directories.Add(new DirectoryPin { Handle = handle, Path = path, Identity = identity, Ancestor = ancestor });
                // The handle now belongs to directories, so the finally block must not close it.
                handle = null;
            } finally { if (handle != null) { handle.Dispose(); } }
        }
    }
    private FilePin OpenFile(string path, long maximum) {
        SafeFileHandle handle = ClientNative.OpenIdentityFile(path, false);
        try {
            ClientNative.FileIdentity identity = ClientNative.RequireCanonicalFile(handle, path, false);
            // The file must be non-empty, within the limit and on the pinned volume, and it
            // requires PinAncestors to have run first.
            if (GetFileType(handle) != 1 || Size(identity) == 0 || Size(identity) > (ulong)maximum || directories.Count == 0 ||
                identity.Volume != directories[0].Identity.Volume || !ProtectedCoordinatorImage.VerifyStorageSecurity(handle, false)) {
                throw Rejected();
            }
            FilePin pin = new FilePin { Handle = handle, Identity = identity, Path = path };
            handle = null;
            return pin;
        } finally { if (handle != null) { handle.Dispose(); } }
    }
    /// <summary>
    /// Together with InventoryLevel's rejection of unlisted names, the folder must hold exactly the
    /// catalog file plus every entry not marked absent.
    /// </summary>
    private void RequireInventory() {
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        InventoryLevel(generationDirectory, String.Empty, seen, ref count, 0);
        if (!seen.Contains(CatalogFileName)) { throw Rejected(); }
        foreach (GenerationCatalogEntry expected in catalog.Entries.Values) {
            // A listed file that is missing, or an entry marked absent that exists, both fail.
            if (seen.Contains(expected.Name) == expected.MustBeAbsent) { throw Rejected(); }
        }
    }
    private void InventoryLevel(string directory, string prefix, HashSet<string> seen, ref int count, int depth) {
        // Depth 0 is the generation folder itself; a file in "a/b/c" is at depth 3 and allowed,
        // but entering "a/b/c/d" reaches depth 4 and throws.
        if (depth > 3) { throw Rejected(); }
        foreach (string path in Directory.EnumerateFileSystemEntries(directory)) {
            // The count covers files and directories across the whole tree, so a 130th entry of
            // any kind fails.
            if (++count > 129) { throw Rejected(); }
            string candidate = prefix + Path.GetFileName(path);
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) { throw Rejected(); }
            if ((attributes & FileAttributes.Directory) != 0) {
                // Only directories implied by catalog entries may exist, so a stray empty folder
                // is rejected.
                if (!nestedDirectories.Contains(candidate)) { throw Rejected(); }
                InventoryLevel(path, candidate + "/", seen, ref count, depth + 1);
            } else {
                // The marker is tolerated only at the top level and is not added to seen, so the
                // catalog need not list it.
                if (depth == 0 && IsAntiCheatRuntimeMarker(candidate, path)) { continue; }
                if (!seen.Add(candidate) || !IsAdmittedInventoryName(candidate, catalog.Entries)) { throw Rejected(); }
            }
        }
    }
    /// <summary>
    /// The name match ignores case, and the marker counts only when the catalog requires the
    /// anti-cheat layout and the file is empty.
    /// </summary>
    private bool IsAntiCheatRuntimeMarker(string name, string path) {
        if (!String.Equals(name, AntiCheatLaunchContract.RuntimeMarkerName, StringComparison.OrdinalIgnoreCase) ||
            !AntiCheatLaunchContract.IsRequiredBy(catalog)) { return false; }
        try { return new FileInfo(path).Length == 0; } catch { return false; }
    }
    private void PinNestedDirectories() {
        nestedDirectories.Clear();
        foreach (GenerationCatalogEntry entry in catalog.Entries.Values) {
            if (entry.MustBeAbsent) { continue; }
            // For "a/b/c.dll" this adds "a" and then "a/b"; a name that begins with '/' gives
            // slash 0 and adds nothing.
            int slash = entry.Name.IndexOf('/');
            while (slash > 0) { nestedDirectories.Add(entry.Name.Substring(0, slash));
                slash = entry.Name.IndexOf('/', slash + 1); }
        }
        foreach (string name in nestedDirectories) {
            string path = Path.Combine(generationDirectory, name.Replace('/', Path.DirectorySeparatorChar));
            SafeFileHandle handle = ProtectedCoordinatorImage.OpenDirectory(path);
            try {
                ClientNative.FileIdentity identity = ClientNative.RequireCanonicalFile(handle, path, true);
                if (directories.Count == 0 || identity.Volume != directories[0].Identity.Volume || !ProtectedCoordinatorImage.VerifyStorageSecurity(handle, false)) { throw Rejected(); }
                directories.Add(new DirectoryPin { Handle = handle, Path = path, Identity = identity, Ancestor = false });
                handle = null;
            } finally { if (handle != null) { handle.Dispose(); } }
        }
    }
    /// <summary>
    /// Beyond the lookup, the stored entry name must equal the name exactly, so a dictionary with a
    /// looser comparer cannot admit a differently cased name.
    /// </summary>
    internal static bool IsAdmittedInventoryName(string name, System.Collections.Generic.IReadOnlyDictionary<string, GenerationCatalogEntry> entries) {
        if (String.Equals(name, CatalogFileName, StringComparison.Ordinal)) { return true; }
        GenerationCatalogEntry entry;
        return entries != null && entries.TryGetValue(name, out entry) && !entry.MustBeAbsent && String.Equals(name, entry.Name, StringComparison.Ordinal);
    }
    private void RequireStorage() {
        // Two files means the catalog plus at least one real entry.
        if (catalog == null || files.Count < 2 || directories.Count == 0) { throw Rejected(); }
        // Directory identities are checked before and after the inventory walk, so a directory
        // replaced during enumeration is caught.
        foreach (DirectoryPin pin in directories) {
            if (!ProtectedCoordinatorImage.SameDirectoryObject(pin.Identity, ClientNative.RequireCanonicalFile(pin.Handle, pin.Path, true)) ||
                !ProtectedCoordinatorImage.VerifyStorageSecurity(pin.Handle, pin.Ancestor)) { throw Rejected(); }
        }
        foreach (FilePin pin in files.Values) {
            if (!pin.Identity.Same(ClientNative.RequireCanonicalFile(pin.Handle, pin.Path, false)) ||
                !ProtectedCoordinatorImage.VerifyStorageSecurity(pin.Handle, false)) { throw Rejected(); }
        }
        RequireInventory();
        foreach (DirectoryPin pin in directories) {
            if (!ProtectedCoordinatorImage.SameDirectoryObject(pin.Identity, ClientNative.RequireCanonicalFile(pin.Handle, pin.Path, true)) ||
                !ProtectedCoordinatorImage.VerifyStorageSecurity(pin.Handle, pin.Ancestor)) { throw Rejected(); }
        }
    }
    public void RequireCurrent() { lock (sync) { RequireCurrentOrClose(); } }
    /// <summary>
    /// The owner is checked on both sides of the storage check, and any exception closes every
    /// handle before it propagates.
    /// </summary>
    private void RequireCurrentOrClose() {
        try {
            if (closed || catalog == null || (service == null && worker == null)) { throw Rejected(); }
            ClientNative.RequireNoImpersonation(); RequireOwner(); RequireStorage(); RequireOwner(); ClientNative.RequireNoImpersonation();
        } catch { CloseCore(); throw; }
    }
    private void RequireOwner() {
        if (service != null) { service.RequireCurrent(); }
        // A reused process id gives a different start time, and a changed image gives a different
        // path.
        if (worker != null && (ClientNative.ProcessBirth(worker, workerPid) != workerBirth ||
            !String.Equals(ClientNative.ProcessImage(worker), workerPath, StringComparison.OrdinalIgnoreCase))) { throw Rejected(); }
    }
    /// <summary>
    /// For example, SizeHigh 1 and SizeLow 16 give 4294967312.
    /// </summary>
    private static ulong Size(ClientNative.FileIdentity value) { return ((ulong)value.SizeHigh << 32) | value.SizeLow; }
    /// <summary>
    /// When it returns false, role is set to Coordinator only as a placeholder, so callers must
    /// test the result.
    /// </summary>
    internal static bool TryRole(string name, out OwnedProtectedImageRole role) {
        foreach (OwnedProtectedImageRole candidate in Enum.GetValues(typeof(OwnedProtectedImageRole))) {
            if (String.Equals(name, ProtectedCoordinatorImage.RoleFileName(candidate), StringComparison.Ordinal)) {
                role = candidate; return true;
            }
        }
        role = OwnedProtectedImageRole.Coordinator; return false;
    }
    internal static bool VerifyRetainedDigest(SafeFileHandle handle, ulong expectedSize, string expectedDigest) {
        return WithRetainedStream(handle, delegate(FileStream stream) {
            if (stream.Length != (long)expectedSize) { return false; }
            using (SHA256 sha = SHA256.Create()) {
                // The computed digest is lowercase hex without dashes, so the expected value must
                // use the same form.
                return String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant(), expectedDigest, StringComparison.Ordinal);
            }
        });
    }
    private static byte[] ReadRetainedBytes(SafeFileHandle handle, int bytes) {
        return WithRetainedStream(handle, delegate(FileStream stream) {
            // The catalog must be between 280 and 65792 bytes and exactly the size given by its
            // identity.
            if (stream.Length != bytes || bytes < 280 || bytes > 65792) { throw Rejected(); }
            byte[] result = new byte[bytes]; int offset = 0;
            while (offset < bytes) {
                int read = stream.Read(result, offset, bytes - offset);
                if (read == 0) { throw new EndOfStreamException(); }
                offset += read;
            }
            // An extra byte past the expected length means the file grew, and it is rejected.
            if (stream.ReadByte() != -1) { throw Rejected(); }
            return result;
        });
    }
    /// <summary>
    /// The reference count keeps the pinned handle from closing during use. The current position is
    /// saved, the stream reads from offset 0, and the saved position is put back afterwards.
    /// </summary>
    private static T WithRetainedStream<T>(SafeFileHandle handle, Func<FileStream, T> action) {
        bool referenced = false;
        try {
            if (handle == null || handle.IsClosed || handle.IsInvalid) { throw Rejected(); }
            handle.DangerousAddRef(ref referenced);
            long original;
            if (!referenced || !SetFilePointerEx(handle, 0, out original, 1)) { throw Rejected(); }
            try {
                long start; if (!SetFilePointerEx(handle, 0, out start, 0)) { throw Rejected(); }
                // The wrapper does not own the raw handle, so disposing the FileStream leaves the
                // pin open.
                using (SafeFileHandle view = new SafeFileHandle(handle.DangerousGetHandle(), false))
                using (FileStream stream = new FileStream(view, FileAccess.Read, 65536, false)) { return action(stream); }
            } finally {
                long ignored; if (!SetFilePointerEx(handle, original, out ignored, 0)) { throw new IOException("Retained catalogue stream position was not restored."); }
            }
        } finally { if (referenced) { handle.DangerousRelease(); } }
    }
    public void Dispose() { lock (sync) { CloseCore(); } }
    /// <summary>
    /// Can safely run more than once; files are closed first, then directories from deepest to
    /// root.
    /// </summary>
    private void CloseCore() {
        if (closed) { return; } closed = true;
        if (service != null) { service.Dispose(); service = null; }
        if (worker != null) { worker.Dispose(); worker = null; }
        foreach (FilePin pin in files.Values) { pin.Handle.Dispose(); }
        files.Clear();
        for (int index = directories.Count - 1; index >= 0; --index) { directories[index].Handle.Dispose(); }
        directories.Clear();
    }
    /// <summary>
    /// Every rejection uses one message, so callers cannot tell which check failed.
    /// </summary>
    private static System.UnauthorizedAccessException Rejected() { return new System.UnauthorizedAccessException("Installed generation is unavailable or invalid."); }
    private sealed class DirectoryPin { internal SafeFileHandle Handle; internal string Path; internal ClientNative.FileIdentity Identity; internal bool Ancestor; }
    private sealed class FilePin { internal SafeFileHandle Handle; internal string Path; internal ClientNative.FileIdentity Identity; }

}
}
