using System;

namespace TORLANIX.Config;

/// <summary>
/// Application configuration constants and settings
/// </summary>
public static class AppConfig
{
    public const string PrilevexApiSecret = "";
    public const string SmsApiKey = "";
    /// <summary>
    /// This value is in seconds, not milliseconds. Convert it with TimeSpan.FromSeconds wherever a
    /// TimeSpan is expected.
    /// </summary>
    public const int HttpTimeoutSeconds = 30;
    public const string DatabaseFileName = "omr_local.db";

    /// <summary>
    /// Maximum parallel workers for batch OMR image saving and processing.
    /// Automatically scales with the number of logical processors on the machine.
    /// Caps at 1 below the logical core count to keep the UI thread free.
    /// </summary>
    public static int OmrMaxParallelism =>
        Math.Max(1, Environment.ProcessorCount - 1);
}
