namespace PhotoConverter.Core;

/// <summary>
/// Each property starts at a default: new options, the tip shown, counters at zero.
/// </summary>
public sealed class AppSettings
{
    public ConversionOptions Options { get; set; } = new();

    public bool ShowRightClickTip { get; set; } = true;

    /// <summary>How many times the app has been launched. Used only to decide when to invite a review.</summary>
    public int LaunchCount { get; set; }

    public bool AskedForReview { get; set; }

    /// <summary>Photos converted across every session.</summary>
    public long TotalConverted { get; set; }
}
