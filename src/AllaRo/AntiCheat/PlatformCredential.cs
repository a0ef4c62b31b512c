namespace AntiCheat
{
    internal static class PlatformCredential {
        // The platform client credential is not in the source: an empty NUL-terminated value.
        internal static byte[] GetClientCredential() {
            return new byte[1];
        }
    }
}
