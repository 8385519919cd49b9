using System.Text.Json.Serialization;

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

public enum SaveLocation { NextToOriginals = 0, ConvertedSubfolder = 1, ChosenFolder = 2 }

/// <summary>
/// What the user chose in the options panel. New options start at the panel's defaults: High
/// quality, photo info and file dates kept, colours converted to sRGB.
/// </summary>
public sealed class ConversionOptions
{
    public OutputFormat Format { get; set; }
    public QualityPreset Quality { get; set; } = QualityPreset.High;
    public SizePreset Size { get; set; }
    public SaveLocation SaveLocation { get; set; }
    public string? CustomFolder { get; set; }
    public ConflictMode Conflict { get; set; }
    public bool KeepPhotoInfo { get; set; } = true;
    public bool RemoveLocation { get; set; }
    public bool KeepFileDates { get; set; } = true;
    public bool ConvertToSrgb { get; set; } = true;

    /// <summary>Follows from Quality, so it is never stored in the settings file.</summary>
    [JsonIgnore]
    public int JpegQuality => Quality switch { QualityPreset.Best => 95, QualityPreset.High => 88, _ => 78 };

    [JsonIgnore]
    public int WebPQuality => Quality switch { QualityPreset.Best => 92, QualityPreset.High => 82, _ => 72 };

    /// <summary>The longest side allowed, from the Size choices; null keeps the original size.</summary>
    [JsonIgnore]
    public int? MaxLongEdge => Size switch
    {
        SizePreset.Large => 2560,
        SizePreset.Medium => 1920,
        SizePreset.Small => 1280,
        _ => null,
    };
}
