namespace Integrity {
    // Texts that the source does not hold; each returns its own name as a placeholder.
    internal static class Strings {
        internal static string DiscordNotConfigured => nameof(DiscordNotConfigured);
        internal static string DiscordDefaultDetails => nameof(DiscordDefaultDetails);
        internal static string DiscordDefaultState => nameof(DiscordDefaultState);
        internal static string DiscordUnavailable => nameof(DiscordUnavailable);
        internal static string DiscordSetFailed => nameof(DiscordSetFailed);
    }
}
