namespace Integrity {
    // While on, the environment may override the base addresses (report redirects are then
    // refused) and the legacy host check runs. It gates no signature, hash or trust check.
    // Off unless set; nothing in the program sets it.
    internal static class FeatureGate {
        internal static volatile bool Enabled;
    }
}
