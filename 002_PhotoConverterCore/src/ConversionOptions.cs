namespace PhotoConverter.Core;

/// <summary>
/// Explicit values fix each member's stored number, so reordering members keeps saved settings
/// meaningful.
/// </summary>
public enum OutputFormat { Jpg = 0, Png = 1, WebP = 2 }

public enum QualityPreset
{
    Best = 0,
    High = 1,
    Smaller = 2
}

public enum SizePreset { Original = 0, Large = 1, Medium = 2, Small = 3 }

public enum SaveLocation { NextToOriginals = 0, ConvertedSubfolder = 1, CustomFolder = 2 }
