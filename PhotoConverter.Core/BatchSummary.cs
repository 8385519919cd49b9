namespace PhotoConverter.Core;

/// <summary>What a whole batch did; the byte totals count the converted photos only.</summary>
public sealed class BatchSummary
{
    public int Converted { get; init; }
    public int Failed { get; init; }
    public int Skipped { get; init; }
    /// <summary>Photos left unconverted because the day's free allowance ran out.</summary>
    public int NotConvertedLimit { get; init; }
    public bool Cancelled { get; init; }
    public long InputBytes { get; init; }
    public long OutputBytes { get; init; }
    public TimeSpan Elapsed { get; init; }
}

/// <summary>One finished photo; Done counts the photos finished so far.</summary>
public sealed record BatchProgress(ConversionResult Result, int Done);
