namespace PhotoConverter.Core;

/// <summary>
/// The image file extensions the converter accepts as input.
/// </summary>
public static class SupportedFormats
{
    public static readonly IReadOnlySet<string> InputExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".hif", ".avif", ".webp", ".png",
        ".jpg", ".jpeg", ".jfif", ".tif", ".tiff", ".bmp", ".gif", ".jxl"
    };
    public const string DisplayList = "HEIC · HEIF · AVIF · WebP · PNG · JPG · TIFF · BMP · GIF · JXL";
    /// <summary>Short uppercase label for a file's format (JPEG → JPG, HEIF → HEIC, at most four letters).</summary>
    public static string Label(string path)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        // "photo.jpeg" gives "JPG" and "a.webp" gives "WEBP". A path without an extension gives
        // "".
        return ext switch { "JPEG" or "JFIF" => "JPG", "TIFF" => "TIF", "HEIF" or "HIF" => "HEIC", var e => e.Length > 4 ? e[..4] : e };
    }
    /// <summary>
    /// GetExtension keeps the leading dot, which matches the set entries. Case is ignored.
    /// </summary>
    public static bool IsSupported(string path) => InputExtensions.Contains(Path.GetExtension(path));
}
