/*
 * Opens a session for a core program or child launcher that holds its installed generation and
 * checks that the parent image matches the anti-cheat path recorded in that generation's catalog.
 * Open validates the generation and then hands it to the session. Later calls read the catalog or
 * re-verify the parent under one lock, and after Dispose they throw ObjectDisposedException.
 */
using System;
using System.IO;
using GarleRen.Coordinator.Protocol;

namespace AntiCheat
{
    internal sealed class ProtectedChildSession : IDisposable
    {
        internal static ProtectedChildSession Open(
            OwnedProtectedImageRole role,
            string parentPath)
        {
            // Only these two roles may open a session; any other role, AntiCheat included, is
            // rejected before a generation is created.
            if (role != OwnedProtectedImageRole.CoreProgram &&
                role != OwnedProtectedImageRole.ChildLauncher)
            {
                throw new InvalidDataException("Invalid protected child role.");
            }
            OwnedInstalledGeneration caller = OwnedInstalledGeneration.FromCurrentComponent(
                role,
                new CoordinatorImageVerifier(Integrity.CoordinatorImage.Verify)
            );
            try
            {
                string claimedAntiCheatPath = caller.Catalog.GetProtectedImage(
                    OwnedProtectedImageRole.AntiCheat,
                    new CoordinatorImageVerifier(Integrity.CoordinatorImage.Verify)
                ).ExpectedImagePath;
                RequireParentPath(parentPath, claimedAntiCheatPath);
                caller.RequireCurrent();
                ProtectedChildSession session = new ProtectedChildSession(caller, claimedAntiCheatPath);
                // Clearing the local hands ownership to the session, so the finally block disposes
                // the generation only when a check above threw.
                caller = null;
                return session;
            }
            finally
            {
                if (caller != null)
                {
                    caller.Dispose();
                }
            }
        }
 
        [global::System.Runtime.CompilerServices.SpecialName]
        internal bool IsContractRequired()
        {
            lock (syncRoot)
            {
                // Dispose sets generation to null, so a disposed session fails here instead of
                // using a disposed generation.
                if (generation == null)
                {
                    throw new global::System.ObjectDisposedException(
                        "Protected child generation");
                }
                return AntiCheatLaunchContract.IsRequiredBy(generation.Catalog);
            }
        }

        internal GenerationCatalogEntry GetCatalogEntry(string relativePath)
        {
            lock (syncRoot)
            {
                if (generation == null)
                {
                    throw new global::System.ObjectDisposedException(
                        "Protected child generation");
                }
                GenerationCatalogEntry entry;
                // An entry counts as available only if it is present, non-null, not marked
                // must-be-absent, has a nonzero size and has a SHA-256 value; every other case
                // raises the same error.
                if (!generation.Catalog.Entries.TryGetValue(relativePath, out entry) ||
                    entry == null ||
                    entry.MustBeAbsent ||
                    entry.Size == 0UL ||
                    string.IsNullOrEmpty(entry.Sha256))
                {
                    throw new InvalidDataException(
                        "Generation content is unavailable."
                    );
                }
                return entry;
            }
        }

        internal void VerifyParent(string parentPath)
        {
            lock (syncRoot)
            {
                if (generation == null)
                {
                    throw new global::System.ObjectDisposedException(
                        "Protected child generation"
                    );
                }
                // Repeats Open's check that the generation is current before comparing the parent
                // path again.
                generation.RequireCurrent();
                RequireParentPath(parentPath, antiCheatImagePath);
            }
        }

        private static void RequireParentPath(string parentPath, string expectedPath)
        {
            // Rejects null, blank and relative paths, then normalizes with GetFullPath and
            // compares by ordinal ignoring case, so C:\Game\..\Game\ac.exe matches C:\game\ac.exe.
            if (string.IsNullOrWhiteSpace(parentPath) ||
                Path.IsPathRooted(parentPath) == false ||
                string.Equals(
                    Path.GetFullPath(parentPath),
                    expectedPath,
                    StringComparison.OrdinalIgnoreCase
                ) == false)
            {
                throw new InvalidDataException(
                    "Protected session parent role was rejected."
                );
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                // A second call finds generation null and returns, so the generation is never
                // disposed twice.
                if (generation == null)
                {
                    return;
                }
                generation.Dispose();
                generation = null;
            }
        }
 
        /// <summary>
        /// Owned by this session and set to null on Dispose; every locked method checks it as the
        /// disposed flag.
        /// </summary>
        private OwnedInstalledGeneration generation;
        private readonly string antiCheatImagePath;
        private readonly object syncRoot = new object();

        private ProtectedChildSession(OwnedInstalledGeneration installedGeneration, string imagePath)
        {
            generation = installedGeneration;
            antiCheatImagePath = imagePath;
        }
    }
}
