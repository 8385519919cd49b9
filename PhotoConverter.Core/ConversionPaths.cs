namespace PhotoConverter.Core;

/// <summary>Where converted copies go and what they are called.</summary>
public static class ConversionPaths
{
    /// <summary>The folder a photo's copy is saved in, as the Save to option picks it.</summary>
    public static string OutputFolderFor(string inputPath, ConversionOptions options)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(inputPath)) ?? "";
        return options.SaveLocation switch
        {
            SaveLocation.ConvertedSubfolder => Path.Combine(folder, "Converted"),
            // A chosen folder that was never picked falls back to the originals' folder, as the
            // options panel does.
            SaveLocation.ChosenFolder when !string.IsNullOrEmpty(options.CustomFolder) => options.CustomFolder,
            _ => folder,
        };
    }

    public static string Extension(OutputFormat format) => format switch
    {
        OutputFormat.Png => ".png",
        OutputFormat.WebP => ".webp",
        _ => ".jpg",
    };
}
