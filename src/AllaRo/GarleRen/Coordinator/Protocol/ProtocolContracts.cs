/*
 * Shared vocabulary for the UI and the coordinator: command, error, state and pipe-end codes, a
 * monotonic clock abstraction, the image-verification delegate and the protected-image roles.
 * AntiCheatLaunchContract describes the files a generation needs for a protected game launch. It
 * decides from the catalog entries whether that layout applies, insists the layout is complete,
 * and builds absolute paths beneath a generation folder. An RSA public key for release
 * verification is also kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// Byte-backed with explicit values, so each command is one byte and existing numbers must keep
    /// their meaning.
    /// </summary>
    public enum UiCommand : byte
    {
        BeginPlay = 1,
        SubmitChallenge = 2,
        ReadStatus = 3,
        Cancel = 4,
        ReturnToGame = 5,
    }

    public enum UiErrorCode : byte
    {
        None = 0,
        Unauthorized = 1,
        ConnectionClosed = 2,
        RequestConflict = 3,
        RequestLimit = 4,
        Busy = 5,
        UnknownOperation = 6,
        InvalidState = 7,
        ChallengeMismatch = 8,
        ChallengeExpired = 9,
	SequenceAhead = 10,
        Cancelled = 11,
        PeerLost = 12,
        PrecheckFailed = 13,
        AdmissionFailed = 14,
        PreparationFailed = 15,
        GuardFailed = 16,
        LeaseExpired = 17,
        InternalFailure = 18,
        ServiceStopping = 19,
        // Set by the launcher when it cannot reach or keep the coordinator; the service never sends it.
        CoordinatorUnavailable = 20,
    }

    public enum UiOperationState : byte
    {
        None = 0,
        Created = 1,
        Precheck = 2,
        AwaitingChallenge = 3,
        ValidatingChallenge = 4,
        Preparing = 5,
        Suspended = 6,
        GuardReady = 7,
        Running = 8,
        Retiring = 9,
        Retired = 10,
    }

    public enum UiPipeEndReason
    {
        Disconnected = 0,
        Rejected = 1,
        DeadlineExpired = 2,
        Cancelled = 3,
        PeerLost = 4,
    }

    public interface IMonotonicClock
    {
        long Milliseconds { get; }
    }

    /// <summary>
    /// Returns true when the image at the canonical path, read through the retained handle, is
    /// accepted; the generation code passes image.Verify as this delegate.
    /// </summary>
    public delegate bool CoordinatorImageVerifier(string canonicalImagePath, Microsoft.Win32.SafeHandles.SafeFileHandle retainedImage);

    /// <summary>
    /// CoreProgram and ChildLauncher share Host's value, so code that switches on or enumerates
    /// roles treats them as Host.
    /// </summary>
    public enum OwnedProtectedImageRole
    {
        Coordinator = 0,
        SessionWorker = 1,
        Guard = 2,
        Host = 3,
        DesktopBroker = 4,
        // The protected child (core program, child launcher) is the client host; AntiCheat is the
        // bootstrapper that starts it, named by RoleFileName.
        CoreProgram = Host,
        ChildLauncher = Host,
        AntiCheat = 5,
    }

    public static class AntiCheatLaunchContract
    {
        public const string BootstrapperEntry = "start_protected_game.exe";
        public const string NativeDirectoryName = "natives";
        public const string JnaLibraryName = "jna00000000000000000000";
        /// <summary>
        /// Uses '/' to match catalog entry names, whereas JnaImagePath builds the same location
        /// with the platform separator.
        /// </summary>
        public const string JnaEntry = NativeDirectoryName + "/" + JnaLibraryName + ".dll";
        public const string RuntimeMarkerName = "GarleRen Client.exe.local";
        public const string KeyPipePrefix = "MZBK_";
        public const string KeyPipeArgumentPrefix = "pipe:" + KeyPipePrefix;
        /// <summary>
        /// Once the bootstrapper is listed, each of these entries must be listed, not marked
        /// absent, and non-empty.
        /// </summary>
        private static readonly string[] RequiredEntries =
        {
            BootstrapperEntry,
            "EOSSDK-Win64-Shipping.dll",
            "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe",
            "EasyAntiCheat/Settings.json",
            "EasyAntiCheat/Certificates/base.bin",
            "EasyAntiCheat/Certificates/base.cer",
            "EasyAntiCheat/Certificates/runtime.conf",
            "natives/OpenAL64.dll",
            "natives/jinput-dx8_64.dll",
            "natives/jinput-raw_64.dll",
            "natives/lwjgl64.dll",
            JnaEntry,
        };

        public static bool IsRequiredBy(VerifiedGenerationCatalog catalog)
        {
            if (catalog == null) { throw new ArgumentNullException("catalog"); }
            return IsRequiredBy(catalog.Entries);
        }

        /// <summary>
        /// Returns false only when the bootstrapper entry is missing. Because the bootstrapper is
        /// also in RequiredEntries, listing it as absent throws rather than returning false.
        /// </summary>
        internal static bool IsRequiredBy(IReadOnlyDictionary<string, GenerationCatalogEntry> entries)
        {
            GenerationCatalogEntry candidate;
            if (!entries.TryGetValue(BootstrapperEntry, out candidate)) { return false; }
            foreach (string entry in RequiredEntries)
            {
                if (!entries.TryGetValue(entry, out candidate) || candidate == null || candidate.MustBeAbsent ||
                    candidate.Size == 0)
                {
                    throw new InvalidDataException("Anti-cheat generation content is incomplete.");
                }
            }
            return true;
        }

        public static string BootstrapperPath(string generationDirectory)
        {
            return Path.Combine(Root(generationDirectory), BootstrapperEntry);
        }

        public static string NativeDirectory(string generationDirectory)
        {
            return Path.Combine(Root(generationDirectory), NativeDirectoryName);
        }

        public static string JnaImagePath(string generationDirectory)
        {
            return Path.Combine(NativeDirectory(generationDirectory),
                JnaLibraryName + ".dll");
        }

        /// <summary>
        /// Rejects blank or relative input, then normalizes it and trims any trailing separator,
        /// turning "C:\gen\g1\" into "C:\gen\g1".
        /// </summary>
        private static string Root(string generationDirectory)
        {
            if (String.IsNullOrWhiteSpace(generationDirectory) || !Path.IsPathRooted(generationDirectory))
                throw new InvalidDataException("Generation directory is invalid.");
            return Path.GetFullPath(generationDirectory).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}

namespace GarleRen.Security
{
    internal static class ReleaseVerificationKey
    {
        /// <summary>
        /// RSA public key in XML form, with the modulus and exponent in base64.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>znN9lq7CgDXRl+uhUlchsVSkXdu/WmAeq6RA5aLQszFnqMkImfEd/3vTQTMbol4S1mVmtZX16Ihs8O4EzmP4k5n7FgE/ykQoHNFbyoQ4oGUDSVm+HGvR6pTRyOfWOvprOXW9EBxP3NBzgJTzqSaeTbYrF7YlECICqnWyX1aikd3GdE9cjbi+vzgmkrHup4WlVUP/vfEp8kKB+wZWhCHW7h119Rc7Z0n+bRtRqaOPLNM8fZytpRD5uADtHK5+UcnqvXGk4a2XQGEsd5gvSO9oY9tyZB1V8WyNuMhVClk+oyTXLyRHQWlWQ/SG0lsGvikxZ1pCYzk6Z2fqzwQBhf/YNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
