using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using App.Security;
using App.Strings;

namespace Launcher {
    /// <summary>
    /// Folder pins and identity-checked file opens and deletes for extraction, on the bodies of
    /// App.Security.DirectoryGuard: nothing is followed through a link or junction.
    /// </summary>
    internal static class ArchiveExtractor {
        /// <summary>
        /// Holds pins on folders so that none of them can be renamed, removed or replaced while
        /// it lives. Acquire and PinDirectory create a missing folder; Attach and PinAncestors
        /// only pin existing ones.
        /// </summary>
        internal sealed class DirectoryPins : IDisposable {
            private readonly DirectoryGuard.FileTransaction created = new DirectoryGuard.FileTransaction(true);
            private readonly DirectoryGuard.FileTransaction attached = new DirectoryGuard.FileTransaction(false);

            internal void Acquire(string path) { created.Pin(path); }
            internal void PinDirectory(string path) { created.Pin(path); }
            internal void Attach(string path) { attached.Pin(path); }

            // Pins the folder and every folder above it, the root first.
            internal void PinAncestors(string path) {
                List<string> chain = new List<string>();
                for (string folder = Path.GetFullPath(path); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder)) chain.Insert(0, folder);
                foreach (string folder in chain) attached.Pin(folder);
            }

            public void Dispose() {
                created.Dispose();
                attached.Dispose();
            }
        }

        // Each throws unless the path names a real folder (not a link or junction).
        internal static void EnsureSecureDirectory(string path) { DirectoryGuard.RequireDirectory(path); }
        internal static void CheckPath(string path) { DirectoryGuard.RequireDirectory(path); }

        // Throws unless the path names a regular file reached without a link.
        internal static void VerifyFile(string path) { using (DirectoryGuard.OpenFile(path)) { } }

        internal static void VerifyRegularFile(FileStream stream) {
            if (DirectoryGuard.Identify(stream).Directory) throw new IOException(stream.Name);
        }

        // Fails if anything, a link included, already has the name; others may only read.
        internal static FileStream CreateNewFile(string path) {
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        }

        // A second handle beside a writer, only for AreSameFile.
        internal static FileStream OpenForVerification(string path) {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        // Read handles that leave others only reading, so the file cannot change while held.
        internal static FileStream OpenSharedReadOnly(string path) { return DirectoryGuard.OpenFile(path); }
        internal static FileStream OpenExclusive(string path) { return DirectoryGuard.OpenFile(path); }
        internal static FileStream OpenRead(string path) { return DirectoryGuard.OpenFile(path); }

        internal static bool AreSameFile(FileStream first, FileStream second) {
            return DirectoryGuard.Identify(first).Same(DirectoryGuard.Identify(second));
        }

        // Deletes the file only if the path still names the regular file just opened.
        internal static void DeleteFile(string path) {
            DirectoryGuard.FileIdentity identity;
            using (FileStream stream = DirectoryGuard.OpenFile(path)) identity = DirectoryGuard.Identify(stream);
            DirectoryGuard.DeleteIfSame(path, identity);
        }

        // Deletes the folder tree; a link or junction anywhere in it stops the delete.
        internal static void DeleteSessionRoot(string sessionRoot) {
            string root = Path.GetFullPath(sessionRoot);
            DirectoryGuard.FileIdentity identity = DirectoryGuard.IdentifyDirectory(root);
            if (!identity.Directory) throw new IOException(root);
            foreach (string folder in Directory.GetDirectories(root)) DeleteSessionRoot(folder);
            foreach (string file in Directory.GetFiles(root)) DeleteFile(file);
            DirectoryGuard.DeleteIfSame(root, identity);
        }

        /// <summary>
        /// Extracts the entries that the filter names (it returns the relative path, or null or
        /// empty to skip one) into the pinned folder. Names that leave the folder, more than
        /// maxEntries entries, an entry over maxEntryBytes or a total over maxTotalBytes are
        /// refused, counting the bytes actually read. An existing file is replaced only when
        /// overwrite is set.
        /// </summary>
        internal static void ExtractArchive(ZipArchive archive, string folder, Func<ZipArchiveEntry, string> filter, int maxEntries, long maxEntryBytes, long maxTotalBytes, bool overwrite) {
            if (archive.Entries.Count > maxEntries) throw new InvalidDataException(StringTable.InvalidEntryMessage());
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = root + Path.DirectorySeparatorChar;
            long total = 0;
            byte[] buffer = new byte[32 * 1024];
            HashSet<string> pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DirectoryPins pins = new DirectoryPins()) {
                pins.Acquire(root);
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string name = filter(entry);
                    if (string.IsNullOrEmpty(name)) continue;
                    string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.InvalidEntryMessage());
                    if (entry.Length > maxEntryBytes) throw new InvalidDataException(StringTable.EntryTooLargeMessage());
                    // Each folder below the root is created and pinned in turn, so none is a link.
                    bool isFolder = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                    string parent = isFolder ? target.TrimEnd(Path.DirectorySeparatorChar) : Path.GetDirectoryName(target);
                    List<string> folders = new List<string>();
                    for (string current = parent; current.Length > root.Length; current = Path.GetDirectoryName(current)) folders.Insert(0, current);
                    foreach (string current in folders) if (pinned.Add(current)) pins.Acquire(current);
                    if (isFolder) continue;
                    if (File.Exists(target)) {
                        if (!overwrite) continue;
                        DeleteFile(target);
                    }
                    using (Stream input = entry.Open())
                    using (FileStream output = CreateNewFile(target)) {
                        long written = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                            written += read;
                            total += read;
                            if (written > maxEntryBytes || total > maxTotalBytes) throw new InvalidDataException(StringTable.EntryTooLargeMessage());
                            output.Write(buffer, 0, read);
                        }
                    }
                }
            }
        }
    }
}
