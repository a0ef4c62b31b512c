/*
 * Extracts one expected native library entry from a seekable zip stream into a new, randomly named
 * session folder under a managed root, and checks it by size, SHA-256 and PE headers. Extract
 * builds the names, takes a lease on the vault folder, copies the entry through a size-capped
 * loop, verifies the written file, confirms the path still names that file, then reopens it
 * read-only and verifies it again. The returned object holds the lease and the read handle until
 * Dispose, which releases both and deletes the session folder. A failed Extract does the same
 * cleanup before rethrowing.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace Launcher {
    /// <summary>
    /// Owns the extracted image for its lifetime: the directory lease and the open read handle stay
    /// held until Dispose.
    /// </summary>
    internal sealed class ExtractedLibrary : IDisposable {
        internal const string JarFileName = "jna-3.4.0.jar";
        internal const string ArchiveEntryName = "com/sun/jna/win32-amd64/jnidispatch.dll";
        internal const string ImageSha256 = "b7f1133492a060a857a1ef0877e18e382f1c418e5dac2e674abc65f336241d61";
        internal const long ImageSize = 200192L;

        /// <summary>
        /// Stays null until Extract hands over a lease that is already acquired; Dispose nulls it
        /// after release.
        /// </summary>
        private ArchiveExtractor.DirectoryPins directoryLease;
        /// <summary>
        /// Read-only handle kept open on the verified image for the object's lifetime.
        /// </summary>
        private FileStream imageLock;
        private bool disposed;

        private ExtractedLibrary(string sessionRoot, string imagePath, string libraryName, ArchiveExtractor.DirectoryPins directoryLease, FileStream imageLock) {
            SessionRoot = sessionRoot;
            ImagePath = imagePath;
            LibraryName = libraryName;
            this.directoryLease = directoryLease;
            this.imageLock = imageLock;
        }

        internal string SessionRoot { get; private set; }
        internal string ImagePath { get; private set; }
        internal string LibraryName { get; private set; }

        /// <summary>
        /// The stream must be readable and seekable because the zip reader needs random access and
        /// the position is reset several times. Bad arguments throw InvalidDataException before
        /// anything is created.
        /// </summary>
        internal static ExtractedLibrary Extract(FileStream archiveStream, string managedRoot) {
            if (archiveStream == null || !archiveStream.CanRead || !archiveStream.CanSeek || string.IsNullOrWhiteSpace(managedRoot)) {
                throw new InvalidDataException(StringTable.InvalidArchiveArgumentsMessage());
            }

            // These locals start null so the catch block can tell which resources were actually
            // created and clean up only those.
            string sessionRoot = null;
            ArchiveExtractor.DirectoryPins directoryLease = null;
            FileStream writeStream = null;
            FileStream readStream = null;
            try {
                string fullManagedRoot = Path.GetFullPath(managedRoot);
                ArchiveExtractor.EnsureSecureDirectory(fullManagedRoot);
                sessionRoot = CreateSessionRoot(fullManagedRoot);
                string vaultDirectory = Path.Combine(sessionRoot, StringTable.VaultPrefix());
                string libraryName = CreateLibraryName();
                string imagePath = Path.Combine(vaultDirectory, libraryName + StringTable.CachedText160());
                directoryLease = new ArchiveExtractor.DirectoryPins();
                directoryLease.Acquire(vaultDirectory);
                ArchiveExtractor.EnsureSecureDirectory(vaultDirectory);

                // Rewinds first, since the caller may have left the stream anywhere; the zip is
                // opened with leaveOpen true so the caller keeps ownership.
                archiveStream.Position = 0;
                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, true)) {
                    ZipArchiveEntry imageEntry = null;
                    int matching = 0;
                    // Every entry is counted, not just the first match, so an archive holding two
                    // names that differ only by case is rejected.
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        if (string.Equals(entry.FullName, StringTable.ArchiveEntryPath(), StringComparison.OrdinalIgnoreCase)) {
                            matching++;
                            imageEntry = entry;
                        }
                    }
                    // Requires exactly one case-insensitive match whose name also matches exactly,
                    // whose declared length is ImageSize, and whose external attributes have bit
                    // 10 clear.
                    if (matching != 1 || imageEntry == null || !string.Equals(imageEntry.FullName, StringTable.ArchiveEntryPath(), StringComparison.Ordinal) ||
                        imageEntry.Length != ImageSize ||
                        (imageEntry.ExternalAttributes & (1 << 10)) != 0) {
                        throw new InvalidDataException(StringTable.InvalidEntryMessage());
                    }

                    writeStream = ArchiveExtractor.CreateNewFile(imagePath);
                    using (Stream entryStream = imageEntry.Open()) {
                        byte[] buffer = new byte[32 * 1024];
                        long copied = 0;
                        int read;
                        // The declared length is not trusted. Each read is checked against the
                        // bytes still allowed, so output never grows past ImageSize. With
                        // ImageSize 200192 and 32 KiB reads, six full reads reach 196608, leaving
                        // 3584; any larger read there throws.
                        while ((read = entryStream.Read(buffer, 0, buffer.Length)) != 0) {
                            if (read > ImageSize - copied) {
                                throw new InvalidDataException(StringTable.EntryTooLargeMessage());
                            }
                            writeStream.Write(buffer, 0, read);
                            copied += read;
                        }
                        // Clears the copy buffer once copying is done.
                        Array.Clear(buffer, 0, buffer.Length);
                        if (copied != ImageSize) {
                            throw new InvalidDataException(StringTable.EntrySizeMismatchMessage());
                        }
                    }
                    // Flush(true) asks the OS to write the data to disk before the content is
                    // hashed.
                    writeStream.Flush(true);
                }
                archiveStream.Position = 0;

                // Checks the content through the handle that wrote it, then opens a second handle
                // by path. If the two are not the same file, the path no longer points at what was
                // written.
                VerifyImage(writeStream);
                using (FileStream comparison = ArchiveExtractor.OpenForVerification(imagePath)) {
                    if (!ArchiveExtractor.AreSameFile(writeStream, comparison)) {
                        throw new InvalidDataException(StringTable.FileIdentityMismatchMessage());
                    }
                }
                // The write handle is closed before reopening, and the read-only reopen is
                // verified again because the check must cover the handle that will be kept.
                writeStream.Dispose();
                writeStream = null;
                readStream = ArchiveExtractor.OpenSharedReadOnly(imagePath);
                VerifyImage(readStream);

                ExtractedLibrary result = new ExtractedLibrary(sessionRoot, imagePath, libraryName, directoryLease, readStream);
                // Ownership passes to the result; nulling these locals keeps the cleanup code from
                // releasing what the object now holds.
                directoryLease = null;
                readStream = null;
                return result;
            }
            catch {
                if (writeStream != null) {
                    try { writeStream.Dispose(); }
                    catch { }
                }
                if (readStream != null) {
                    try { readStream.Dispose(); }
                    catch { }
                }
                if (directoryLease != null) {
                    try { directoryLease.Dispose(); }
                    catch { }
                }
                if (!string.IsNullOrEmpty(sessionRoot)) {
                    try { ArchiveExtractor.DeleteSessionRoot(sessionRoot); }
                    catch { }
                }
                throw;
            }
            finally {
                // Always leaves the caller's stream rewound, whether Extract succeeded or failed.
                try { archiveStream.Position = 0; }
                catch { }
            }
        }

        /// <summary>
        /// Tries up to 16 random 24-byte names and returns the first that is neither a file nor a
        /// folder. The folder is not created here. Sixteen collisions throw IOException.
        /// </summary>
        private static string CreateSessionRoot(string fullManagedRoot) {
            for (int i = 0; i < 16; i++) {
                string candidate = Path.Combine(fullManagedRoot, CreateRandomHex(24));
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) {
                    return candidate;
                }
            }
            throw new IOException(StringTable.SessionRootUnavailableMessage());
        }

        /// <summary>
        /// Appends 20 decimal digits to the prefix, one per random byte taken modulo 10. For
        /// example, byte 247 gives '7'.
        /// </summary>
        private static string CreateLibraryName() {
            byte[] random = new byte[20];
            StringBuilder builder;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(random);
            }
            builder = new StringBuilder(StringTable.VaultPrefix(), 23);
            for (int i = 0; i < random.Length; i++) {
                builder.Append((char)('0' + random[i] % 10));
            }
            Array.Clear(random, 0, random.Length);
            return builder.ToString();
        }

        /// <summary>
        /// Builder capacity assumes two characters per byte; the format string comes from
        /// StringTable.
        /// </summary>
        internal static string CreateRandomHex(int byteCount) {
            byte[] bytes = new byte[byteCount];
            StringBuilder builder;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(bytes);
            }
            builder = new StringBuilder(byteCount * 2);
            for (int i = 0; i < bytes.Length; i++) {
                builder.Append(bytes[i].ToString(StringTable.HexByteFormat(), CultureInfo.InvariantCulture));
            }
            Array.Clear(bytes, 0, bytes.Length);
            return builder.ToString();
        }

        /// <summary>
        /// Checks run in order: regular-file check, exact length, SHA-256 against the expected
        /// hash, then PE headers. Each check leaves the position at 0 for the next caller.
        /// </summary>
        private static void VerifyImage(FileStream stream) {
            ArchiveExtractor.VerifyRegularFile(stream);
            if (stream.Length != ImageSize) {
                throw new InvalidDataException(StringTable.ImageSizeMismatchMessage());
            }
            stream.Position = 0;
            string observedHash;
            using (SHA256 sha256 = SHA256.Create()) {
                // BitConverter.ToString yields dash-separated pairs; the Replace reshapes this
                // text before the case-insensitive comparison.
                observedHash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace(StringTable.CachedText179(), string.Empty);
            }
            if (!string.Equals(observedHash, StringTable.ExpectedImageHash(), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException(StringTable.ImageHashMismatchMessage());
            }

            stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true)) {
                if (reader.ReadUInt16() != 0x5A4D) {
                    throw new InvalidDataException(StringTable.MissingDosHeaderMessage());
                }
                // Offset 60 holds the DOS header's pointer to the PE header.
                stream.Position = 60;
                int peHeaderOffset = reader.ReadInt32();
                // The upper bound keeps the final read, 2 bytes at offset+24, inside the file.
                // With ImageSize 200192 the largest accepted offset is 200166.
                if (peHeaderOffset < 64 || peHeaderOffset > ImageSize - 26) {
                    throw new InvalidDataException(StringTable.InvalidPeOffsetMessage());
                }
                stream.Position = peHeaderOffset;
                // Requires the PE signature followed by machine type 0x8664 (AMD64).
                if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) {
                    throw new InvalidDataException(StringTable.InvalidPeSignatureMessage());
                }
                // Skips the section count, which is not checked.
                reader.ReadUInt16();
                stream.Position = peHeaderOffset + 22;
                ushort characteristics = reader.ReadUInt16();
                stream.Position = peHeaderOffset + 24;
                ushort optionalHeaderMagic = reader.ReadUInt16();
                // Requires the DLL flag 0x2000 in Characteristics and optional-header magic 0x020B
                // (PE32+).
                if ((characteristics & 0x2000) == 0 || optionalHeaderMagic != 0x020B) {
                    throw new InvalidDataException(StringTable.InvalidImageTypeMessage());
                }
            }
            stream.Position = 0;
        }

        /// <summary>
        /// Can be called more than once; the flag stops a repeat run. Errors are swallowed so the
        /// folder delete is still attempted after a failed release.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            if (imageLock != null) {
                try { imageLock.Dispose(); }
                catch { }
                imageLock = null;
            }
            if (directoryLease != null) {
                try { directoryLease.Dispose(); }
                catch { }
                directoryLease = null;
            }
            if (!string.IsNullOrEmpty(SessionRoot)) {
                try { ArchiveExtractor.DeleteSessionRoot(SessionRoot); }
                catch { }
            }
        }
    }
}
