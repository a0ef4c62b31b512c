namespace Integrity
{
    /// <summary>
    /// The order fixes the values: InvalidHostPath is 0 and Created is 4.
    /// </summary>
    internal enum GpuPreferenceResult
    {
        InvalidHostPath,
        Unavailable,
        AlreadyConfigured,
        ConflictingPreference,
        Created
    }
}
