namespace PhotoConverter.Core;

/// <summary>
/// Members have no explicit numbers, so reordering them changes their integer values.
/// </summary>
public enum ConversionStatus { Converted, Skipped, Failed, Cancelled }

public enum ConflictMode { AddNumber, Replace, Skip }
