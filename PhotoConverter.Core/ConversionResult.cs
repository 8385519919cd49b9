namespace PhotoConverter.Core;

/// <summary>
/// Members have no explicit numbers, so reordering them changes their integer values.
/// </summary>
public enum ConversionStatus { Converted, Skipped, Failed, Cancelled }

public enum ConflictMode { AddNumber, Replace, Skip }

/// <summary>The outcome of one photo's conversion, as the engine reports it.</summary>
public sealed class ConversionResult
{
    public string InputPath { get; init; } = "";
    public ConversionStatus Status { get; init; }
    /// <summary>Null unless the photo was converted.</summary>
    public string? OutputPath { get; init; }
    public long InputBytes { get; init; }
    public long OutputBytes { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>A small PNG preview of the converted photo, for the list row.</summary>
    public byte[]? ThumbnailPng { get; init; }
    /// <summary>What the user reads when the photo failed or was skipped.</summary>
    public string? Message { get; init; }
    /// <summary>The underlying error text, kept for the log and support.</summary>
    public string? TechnicalDetail { get; init; }
}
