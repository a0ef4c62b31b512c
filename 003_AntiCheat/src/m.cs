namespace AntiCheat
{
    internal static class m {
        // The platform client credential is not in the source: an empty NUL-terminated value.
        internal static byte[] A() {
            return new byte[1];
        }
    }
}
