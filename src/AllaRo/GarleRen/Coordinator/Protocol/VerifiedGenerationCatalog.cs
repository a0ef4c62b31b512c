/*
 * Checks a signed generation catalogue and exposes its file list. Verify splits the input into a
 * body and a trailing RSA signature, and it checks the signature with the embedded public key
 * before parsing anything. ParseSignedBody then reads a fixed binary header and a run of entries,
 * and it rejects the whole catalogue on any violation. The result is an immutable object, and
 * GetProtectedImage turns one of its entries into a ProtectedCoordinatorImage. Every format
 * failure surfaces as the same InvalidDataException from Invalid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// A service-key-signed catalogue describing the files of one
    /// coordinator-owned generation.
    /// </summary>
    public sealed class VerifiedGenerationCatalog
    {
        /// <summary>
        /// Upper bound on the signed body alone, so a whole catalogue may be up to
        /// MaximumSignedBytes + SignatureBytes bytes.
        /// </summary>
        public const int MaximumSignedBytes = 65536;
        public const int SignatureBytes = 256;
        private const uint Magic = 0x31475A4Du; // "MZG1"
        /// <summary>
        /// The nine names that every catalogue must list, checked after parsing. CanonicalEntryName
        /// accepts them first because their spaces would fail CanonicalLeaf.
        /// </summary>
        internal static readonly string[] RequiredNames = { "GarleRen Coordinator.exe", "GarleRen Session Worker.exe", "GarleRen Guard.exe", "GarleRen Client.exe", "GarleRen Desktop Broker.exe", "GarleRen Session Worker.exe.config", "GarleRen Guard.exe.config", "GarleRen Client.exe.config", "LanbeDor.dll" };
        private static readonly string[] AntiCheatFixedNames = { "start_protected_game.exe", "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe", "EasyAntiCheat/Settings.json", "EasyAntiCheat/SplashScreen.png", "EasyAntiCheat/Certificates/base.bin", "EasyAntiCheat/Certificates/base.cer", "EasyAntiCheat/Certificates/runtime.conf" };
        /// <summary>
        /// Each pair is a folder prefix and a required extension. An entry under the prefix is
        /// accepted only if the rest of the name is a single CanonicalLeaf.
        /// </summary>
        private static readonly string[][] AntiCheatFamilies = { new[] { "EasyAntiCheat/Localization/", ".cfg" }, new[] { "EasyAntiCheat/Licenses/", ".txt" }, new[] { "natives/", ".dll" } };
        // Public portion of the pinned 2048-bit RSASSA-PKCS1-v1_5/SHA-256
        // service key.
        private const string ServicePublicKeyXml = "<RSAKeyValue><Modulus>znN9lq7CgDXRl+uhUlchsVSkXdu/WmAeq6RA5aLQszFnqMkImfEd/3vTQTMbol4S1mVmtZX16Ihs8O4EzmP4k5n7FgE/ykQoHNFbyoQ4oGUDSVm+HGvR6pTRyOfWOvprOXW9EBxP3NBzgJTzqSaeTbYrF7YlECICqnWyX1aikd3GdE9cjbi+vzgmkrHup4WlVUP/vfEp8kKB+wZWhCHW7h119Rc7Z0n+bRtRqaOPLNM8fZytpRD5uADtHK5+UcnqvXGk4a2XQGEsd5gvSO9oY9tyZB1V8WyNuMhVClk+oyTXLyRHQWlWQ/SG0lsGvikxZ1pCYzk6Z2fqzwQBhf/YNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Scratch holder filled by ParseSignedBody and consumed only by the constructor.
        /// </summary>
        private sealed class Parsed
        {
            internal string Generation;
            internal string Version;
            internal ulong Sequence;
            internal readonly Dictionary<string, GenerationCatalogEntry> Entries = new Dictionary<string, GenerationCatalogEntry>(StringComparer.Ordinal);
        }

        private readonly IReadOnlyDictionary<string, GenerationCatalogEntry> entries;

        public string Generation { get; private set; }
        public string ProductVersion { get; private set; }
        public ulong ReleaseSequence { get; private set; }
        public IReadOnlyDictionary<string, GenerationCatalogEntry> Entries => entries;
        /// <summary>Lower-case SHA-256 over the signed body.</summary>
        public string SignedPayloadSha256 { get; private set; }

        private VerifiedGenerationCatalog(Parsed parsed, string digest)
        {
            Generation = parsed.Generation; ProductVersion = parsed.Version;
            ReleaseSequence = parsed.Sequence;
            // The wrapped dictionary comes from a Parsed instance that is discarded afterwards, so
            // no other reference can change the entries.
            entries = new ReadOnlyDictionary<string, GenerationCatalogEntry>(parsed.Entries);
            SignedPayloadSha256 = digest;
        }

        /// <summary>Verify a catalogue made of a signed body followed by a
        /// 256-byte RSA signature made with the pinned service key.
        /// </summary>
        public static VerifiedGenerationCatalog Verify(byte[] catalog)
        {
            return VerifyWithPinnedKey(catalog, ServicePublicKeyXml);
        }

        private static VerifiedGenerationCatalog VerifyWithPinnedKey(byte[] catalog, string publicKey)
        {
            // Body of up to MaximumSignedBytes followed by the signature.
            if (catalog == null || catalog.Length < 280 || catalog.Length > MaximumSignedBytes + SignatureBytes) throw Invalid();
            // Working on a clone keeps later changes to the caller's array from affecting the
            // split, and the finally block clears this clone on success and failure alike.
            byte[] copy = (byte[])catalog.Clone();
            try
            {
                int bodyLength = copy.Length - SignatureBytes;
                byte[] body = new byte[bodyLength];
                byte[] signature = new byte[SignatureBytes];
                Buffer.BlockCopy(copy, 0, body, 0, bodyLength);
                Buffer.BlockCopy(copy, bodyLength, signature, 0, SignatureBytes);
                Parsed parsed; string digest;
                // Verify the signature before parsing the body.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKey);
                    // FromXmlString replaces the key generated by the constructor, so KeySize
                    // reflects the loaded public key. VerifyData hashes the body with SHA-256 and
                    // checks a PKCS#1 v1.5 signature.
                    if (rsa.KeySize != 2048 || !rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new CryptographicException("Generation catalogue signature was rejected.");
                }
                parsed = ParseSignedBody(body);
                using (SHA256 hash = SHA256.Create())
                    digest = BitConverter.ToString(hash.ComputeHash(body)).Replace("-", string.Empty).ToLowerInvariant();
                return new VerifiedGenerationCatalog(parsed, digest);
            }
            finally { Array.Clear(copy, 0, copy.Length); }
        }

        /// <summary>Authenticated image description for the file of the
        /// given role.</summary>
        public ProtectedCoordinatorImage GetProtectedImage(OwnedProtectedImageRole role, CoordinatorImageVerifier retainedSigner)
        {
            // The indexer throws KeyNotFoundException if the role's file name is not in the
            // catalogue, instead of returning null.
            GenerationCatalogEntry entry = entries[ProtectedCoordinatorImage.RoleFileName(role)];
            // An entry marked absent has no hash or size to describe an image, so it is refused.
            if (entry.MustBeAbsent) throw Invalid();
            return ProtectedCoordinatorImage.CreateForAuthenticatedGeneration(
                role, Generation, ProductVersion, entry.Sha256, checked((long)entry.Size), retainedSigner);
        }

        private static Parsed ParseSignedBody(byte[] body)
        {
            if (body == null || body.Length < 24 || body.Length > MaximumSignedBytes) throw Invalid();
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(body, false), Encoding.ASCII, true))
                {
                    // The header is a 4-byte magic, a 2-byte format number that must be 1, a
                    // 2-byte entry count, a 4-byte total length and an 8-byte sequence, all
                    // little-endian.
                    if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != 1) throw Invalid();
                    int count = reader.ReadUInt16();
                    // The count must be between 9 and 64. The length field must equal the body
                    // length, which excludes the signature.
                    if (count < RequiredNames.Length || count > 64 || reader.ReadUInt32() != body.Length) throw Invalid();
                    Parsed parsed = new Parsed { Sequence = reader.ReadUInt64() };
                    if (parsed.Sequence == 0) throw Invalid();
                    parsed.Generation = ReadAscii(reader, 64);
                    parsed.Version = ReadAscii(reader, 32);
                    Version launcherBuild;
                    // The version must be the canonical MAJOR.MINOR.BUILD.REVISION
                    // form with every number <=65535.
                    if (!ProtectedCoordinatorImage.IsCanonicalGeneration(parsed.Generation) || parsed.Generation.Contains("..") ||
                        !Version.TryParse(parsed.Version, out launcherBuild) ||
                        launcherBuild.Revision < 0 ||
                        launcherBuild.ToString(4) != parsed.Version ||
                        launcherBuild.Major > 65535 || launcherBuild.Minor > 65535 ||
                        launcherBuild.Build > 65535 || launcherBuild.Revision > 65535) throw Invalid();
                    string previousName = null; ulong declared = 0;
                    // Duplicates are detected case-insensitively, so "a.dll" followed by "A.dll"
                    // is rejected even though the two differ under ordinal comparison.
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int serial = 0; serial < count; serial++)
                    {
                        // Each entry is an ASCII name, a kind byte, a reserved byte that must be
                        // 0, an 8-byte size and a 32-byte SHA-256.
                        string name = ReadAscii(reader, 96);
                        byte kind = reader.ReadByte(), reserved = reader.ReadByte();
                        ulong size = reader.ReadUInt64();
                        byte[] hash = reader.ReadBytes(32);
                        if (hash.Length != 32 || reserved != 0 || (kind != 1 && kind != 2) || !CanonicalEntryName(name) || !seen.Add(name) ||
                            (previousName != null && StringComparer.Ordinal.Compare(previousName, name) >= 0)) throw Invalid();
                        previousName = name;
                        // any is zero only when every hash byte is zero.
                        int any = 0; foreach (byte b in hash) any |= b;
                        bool absent = kind == 2;
                        if (absent)
                        {
                            // Kind 2 marks a file that must be absent. Only the three
                            // configuration files may use it, and they must have size 0 and an
                            // all-zero hash.
                            if (!IsConfiguration(name) || size != 0 || any != 0) throw Invalid();
                        }
                        else if (size == 0 || size > 536870912UL || any == 0) throw Invalid();
                        else
                        {
                            declared = checked(declared + size);
                            // The present files together may not exceed 2 GiB. Overflow from the
                            // checked addition is turned into Invalid by the catch below.
                            if (declared > 2147483648UL) throw Invalid();
                        }
                        parsed.Entries.Add(name, new GenerationCatalogEntry(name, absent, size, hash));
                    }
                    foreach (string required in RequiredNames) if (!parsed.Entries.ContainsKey(required)) throw Invalid();
                    // Trailing bytes after the last entry are rejected, so the length field and
                    // the entries must describe the body exactly.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw Invalid();
                    return parsed;
                }
            }
            catch (EndOfStreamException) { throw Invalid(); }
            catch (OverflowException) { throw Invalid(); }
        }

        private static bool IsConfiguration(string name)
        { return name == "GarleRen Session Worker.exe.config" || name == "GarleRen Guard.exe.config" || name == "GarleRen Client.exe.config"; }

        private static bool CanonicalEntryName(string name)
        {
            // Required product files are always accepted.
            foreach (string required in RequiredNames) if (name == required) return true;
            // Nested paths and the anti-cheat launcher must be a known fixed
            // file or a leaf inside a known family folder.
            if (name.IndexOf('/') >= 0 || name == "start_protected_game.exe")
            {
                if (name.Length > 96) return false;
                foreach (string item in AntiCheatFixedNames) if (name == item) return true;
                foreach (string[] item in AntiCheatFamilies)
                    if (name.Length > item[0].Length && name.StartsWith(item[0], StringComparison.Ordinal)) return CanonicalLeaf(name.Substring(item[0].Length), item[1]);
                return false;
            }
            // Any other top-level name must be a plain .dll leaf, for example "foo.dll".
            return name.Length >= 5 && CanonicalLeaf(name, ".dll");
        }

        private static bool CanonicalLeaf(string name, string extension)
        {
            // Only bounded ASCII leaf names with the expected extension and no
            // reserved device name are accepted.
            if (name.Length <= extension.Length || name.Length > 96 || !name.EndsWith(extension, StringComparison.Ordinal) || name.Contains("..") || !AsciiAlphanumeric(name[0])) return false;
            foreach (char c in name) if (!AsciiAlphanumeric(c) && c != '.' && c != '_' && c != '-') return false;
            // Because the first character is alphanumeric and the extension contains a dot,
            // IndexOf finds a dot at position 1 or later. The stem therefore ends at the first
            // dot, so "com1.x.dll" yields "COM1" and is rejected, while "COM0.dll" is allowed.
            string stem = name.Substring(0, name.IndexOf('.')).ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] >= '1' && stem[3] <= '9')) return false;
            return true;
        }

        private static bool AsciiAlphanumeric(char value)
        { return (value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z') || (value >= '0' && value <= '9'); }

        private static string ReadAscii(BinaryReader reader, int maximum)
        {
            // Strings carry a 2-byte length prefix and must be 1 to maximum bytes long.
            int length = reader.ReadUInt16();
            if (length < 1 || length > maximum) throw Invalid();
            byte[] raw = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length is checked explicitly.
            if (raw.Length != length) throw Invalid();
            // Only printable ASCII from space to tilde is allowed, which excludes control
            // characters and any non-ASCII bytes.
            foreach (byte b in raw) if (b < 32 || b > 126) throw Invalid();
            return Encoding.ASCII.GetString(raw);
        }

        private static InvalidDataException Invalid()
        { return new InvalidDataException("Invalid generation catalogue."); }
    }
}
