using ImageMagick;

namespace PhotoConverter.Core;

/// <summary>One conversion, end to end. It holds no UI state, so it is safe to call from many threads.</summary>
public sealed partial class PhotoConverterEngine
{
    /// <summary>
    /// Set to 1 by the first constructor, so the limits below are applied only once per process.
    /// </summary>
    private static int _initialized;
    public const int ThumbnailSize = 96;
    private const int WebPMaxSide = 16_383; // libwebp's hard frame-size limit.
    /// <summary>
    /// 512 MiB, or 536,870,912 bytes. Inputs up to this size are read into memory first; larger
    /// ones are opened by path.
    /// </summary>
    private const long ReadIntoMemoryLimit = 512L * 1024 * 1024;

    public PhotoConverterEngine()
    {
        // ImageMagick's limits are process-wide, so only the first engine constructed sets them.
        // Exchange keeps that true even when two engines are built at once.
        if (Interlocked.Exchange(ref _initialized, 1) == 0)
        {
            // Each ImageMagick operation uses one worker thread, so parallel work comes from
            // running several conversions.
            ResourceLimits.Thread = 1;
            // An image over 60,000 pixels on either side fails with a resource-limit error, which
            // Explain reports as too large.
            ResourceLimits.Width = 60_000;
            ResourceLimits.Height = 60_000;
            OpenCL.IsEnabled = false; // several MB of startup cost, never used single-image
        }
    }

    public ConversionResult Convert(string inputPath, string outputPath, ConversionOptions options,
        CancellationToken ct = default)
    {
        // Stays 0 in results for failures that happen before the file size is known.
        long inputBytes = 0;
        string? temp = null;
        // Set just before encoding. From then on, Explain words errors as save failures rather
        // than read failures.
        bool saving = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            var info = new FileInfo(inputPath);
            if (!info.Exists) return Fail(inputPath, "This file was moved or deleted.", null);
            inputBytes = info.Length;
            // An empty file is reported here instead of reaching the decoder.
            if (inputBytes == 0) return Fail(inputPath, "This file is empty.", null, inputBytes);

            // Only the first frame is read, so an animated GIF or a multi-page TIFF converts to
            // its first image.
            var readSettings = new MagickReadSettings { FrameIndex = 0, FrameCount = 1 };
            using var image = inputBytes <= ReadIntoMemoryLimit
                ? Decode(ReadAllBytesShared(inputPath), readSettings, inputPath)
                : new MagickImage(inputPath, readSettings);
            ct.ThrowIfCancellationRequested();
            // The pixels are rotated here to match the EXIF orientation, which is why the
            // Orientation tag is reset to 1 below.
            image.AutoOrient();

            // CMYK -> sRGB. Use the file's own profile when it has one; assuming Swop would shift every colour.
            if (image.ColorSpace is ColorSpace.CMY or ColorSpace.CMYK)
            {
                var icc = image.GetColorProfile();
                // A CMYK profile embedded in the file is used as the source. Without one,
                // USWebCoatedSWOP is assumed.
                image.TransformColorSpace(icc is { ColorSpace: ColorSpace.CMYK } ? icc : ColorProfiles.USWebCoatedSWOP,
                    ColorProfiles.SRGB);
                // If the colour space is still marked CMYK after the transform, it is relabelled
                // sRGB so the encoders write RGB.
                if (image.ColorSpace is ColorSpace.CMY or ColorSpace.CMYK)
                    image.ColorSpace = ColorSpace.sRGB;
            }
            // Read again because the CMYK branch may have changed the profile.
            var profile = image.GetColorProfile();
            // Images with no profile, or already in sRGB, are left as they are.
            if (options.ConvertToSrgb && profile is not null && !IsSrgb(profile))
                image.TransformColorSpace(profile, ColorProfiles.SRGB);

            // Greater means shrink only, keeping the aspect ratio. With a limit of 2000, a
            // 6000×4000 photo becomes about 2000×1333, and a 1500×1000 photo stays unchanged.
            if (options.MaxLongEdge is { } max && (image.Width > max || image.Height > max))
                image.Resize(new MagickGeometry((uint)max, (uint)max) { Greater = true });

            if (!options.KeepPhotoInfo)
            {
                var icc = image.GetColorProfile(); // Strip would take the colour profile away too
                image.Strip();
                // The profile is put back so colours display as before. With ConvertToSrgb, it is
                // dropped along with the rest.
                if (icc is not null && !options.ConvertToSrgb) image.SetProfile(icc);
            }
            else
            {
                var exif = image.GetExifProfile();
                if (exif is not null)
                {
                    if (options.RemoveLocation) RemoveGps(exif);
                    // AutoOrient has already rotated the pixels, and any other value would make
                    // viewers rotate them again.
                    exif.SetValue(ExifTag.Orientation, (ushort)1);
                    exif.RemoveThumbnail();      // EXIF carries its own preview, and it is now for the wrong pixels
                    image.SetProfile(exif);
                }
                // XMP, IPTC and 8BIM blocks can also hold location, so they are removed whole.
                if (options.RemoveLocation)
                {
                    image.RemoveProfile("xmp");
                    image.RemoveProfile("iptc");
                    image.RemoveProfile("8bim");
                }
            }
            // ImageMagick also keeps EXIF values as exif:* attributes; remove those too.
            foreach (var attr in image.AttributeNames.Where(n => n.StartsWith("exif:", StringComparison.OrdinalIgnoreCase)).ToList())
                image.RemoveAttribute(attr);

            switch (options.Format)
            {
                case OutputFormat.Jpg:
                    if (image.HasAlpha)
                    {
                        // JPEG has no alpha, so transparent areas are blended onto white. Off then
                        // drops the alpha channel.
                        image.BackgroundColor = MagickColors.White;
                        image.Alpha(AlphaAction.Remove);
                        image.Alpha(AlphaAction.Off);
                    }
                    image.Format = MagickFormat.Jpeg;
                    image.Quality = (uint)options.JpegQuality;
                    // 1x1 keeps full colour resolution. 2x2 halves it in both directions to give
                    // smaller files.
                    image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor",
                        options.Quality != QualityPreset.Smaller ? "1x1" : "2x2");
                    image.Settings.Interlace = Interlace.NoInterlace;
                    break;
                case OutputFormat.Png:
                    image.Format = MagickFormat.Png;
                    // For PNG, ImageMagick reads the tens digit as zlib level 7 and the units
                    // digit as filter 5.
                    image.Quality = 75;
                    // Keeps the date and text chunks out of the PNG, whether or not photo info is
                    // kept.
                    image.Settings.SetDefine(MagickFormat.Png, "exclude-chunks", "date,tEXt,zTXt");
                    break;
                case OutputFormat.WebP:
                    // This check runs after resizing, so a smaller Size can bring a large photo
                    // under the limit.
                    if (image.Width > WebPMaxSide || image.Height > WebPMaxSide)
                        return Fail(inputPath, "This photo is too wide or tall for WebP (the limit is 16,383 pixels). "
                            + "Choose JPG or PNG, or a smaller Size.", null, inputBytes);
                    image.Format = MagickFormat.WebP;
                    image.Quality = (uint)options.WebPQuality;
                    // libwebp effort runs from 0 to 6, and 4 sits between speed and size.
                    image.Settings.SetDefine(MagickFormat.WebP, "method", "4");
                    break;
            }
            if (image.Depth > 8) image.Depth = 8;     // 16-bit sources would otherwise produce larger files

            ct.ThrowIfCancellationRequested();
            saving = true;
            // The whole encode happens in memory, so a failed encode never leaves a file behind.
            // Its length becomes OutputBytes.
            var bytes = image.ToByteArray();
            // Last cancellation point. Once writing starts, the conversion runs to the end.
            ct.ThrowIfCancellationRequested();

            var dir = Path.GetDirectoryName(outputPath)!;
            Directory.CreateDirectory(dir);
            // Hidden dot-prefix so it reads as a temp file if the folder is ever looked at directly.
            temp = Path.Combine(dir, "." + Path.GetFileName(outputPath) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
            // CreateNew throws rather than overwriting if the name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                stream.Write(bytes, 0, bytes.Length);
            File.Move(temp, outputPath, overwrite: true);   // same folder, so this is a rename — atomic, never a half-written photo
            // Cleared so the finally block has nothing to delete.
            temp = null;
            if (options.KeepFileDates)
            {
                // These are the input's times as read when the conversion began.
                try { File.SetCreationTimeUtc(outputPath, info.CreationTimeUtc); File.SetLastWriteTimeUtc(outputPath, info.LastWriteTimeUtc); }
                catch { /* timestamps are a nicety, never worth failing a finished conversion over */ }
            }

            // Read before MakeThumbnail, which shrinks this same image in place.
            int width = (int)image.Width, height = (int)image.Height;
            byte[]? thumb = null;
            try { thumb = MakeThumbnail(image); } catch { /* the converted file itself is what matters, and it's saved */ }
            return new ConversionResult { InputPath = inputPath, Status = ConversionStatus.Converted, OutputPath = outputPath,
                                          InputBytes = inputBytes, OutputBytes = bytes.LongLength, Width = width, Height = height,
                                          ThumbnailPng = thumb };
        }
        catch (OperationCanceledException) { return new ConversionResult { InputPath = inputPath, Status = ConversionStatus.Cancelled, InputBytes = inputBytes }; }
        catch (Exception ex) { return Fail(inputPath, Explain(ex, saving), ex.Message, inputBytes); }
        finally
        {
            // Removes a temp file left behind by a failed write, a failed move or a cancellation
            // in between.
            if (temp is not null) { try { File.Delete(temp); } catch { } }
        }
    }

    /// <summary>A preview for the queue, prepared in the background. Null when the file can't be read.</summary>
    public static byte[]? LoadThumbnail(string path)
    {
        try
        {
            var readSettings = new MagickReadSettings { FrameIndex = 0, FrameCount = 1 };
            // Lets the JPEG decoder scale down while decoding, to no less than 192×192.
            if (Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".jfif")
                readSettings.SetDefine(MagickFormat.Jpeg, "size", $"{ThumbnailSize * 2}x{ThumbnailSize * 2}");  // DCT-domain prescale: far cheaper than decoding the whole photo
            using var img = Decode(ReadAllBytesShared(path), readSettings, path);
            img.AutoOrient();
            return MakeThumbnail(img);
        }
        catch { return null; }
    }

    /// <summary>A small centre-cropped PNG for the queue row. RAM only, never on disk.</summary>
    public static byte[] MakeThumbnail(MagickImage image)
    {
        // This is not a copy: the caller's image is resized and cropped in place.
        // FillArea covers the whole square, so a 4000×3000 image becomes 128×96 before the crop to
        // 96×96.
        image.Thumbnail(new MagickGeometry(ThumbnailSize, ThumbnailSize) { FillArea = true });
        image.Crop(new MagickGeometry(ThumbnailSize, ThumbnailSize), Gravity.Center);
        // Clears the page offset the crop leaves behind, so the PNG carries no canvas offset.
        image.ResetPage();
        if (image.HasAlpha) { image.BackgroundColor = MagickColors.White; image.Alpha(AlphaAction.Remove); }
        image.Strip();
        image.Format = MagickFormat.Png;
        return image.ToByteArray();
    }

    /// <summary>True for any sRGB profile, judged by its description.</summary>
    private static bool IsSrgb(IColorProfile icc)
    {
        // A profile with no description never counts as sRGB.
        var d = (icc.Description ?? "").ToLowerInvariant();
        return d.Contains("srgb") || d.Contains("iec61966") || d.Contains("iec 61966");
    }

    /// <summary>Removes only the location tags.</summary>
    private static void RemoveGps(IExifProfile exif)
    {
        // ToList takes a snapshot, since values are removed during the loop.
        foreach (var v in exif.Values.Where(IsGps).ToList()) exif.RemoveValue(v.Tag);
    }

    private static bool IsGps(IExifValue v)
    {
        if (v.Tag.ToString().StartsWith("GPS", StringComparison.Ordinal)) return true;
        ushort t = (ushort)v.Tag;
        return t <= 31 && t != 11; // GPSVersionID..GPSAreaInformation. 11 is ProcessingSoftware - a normal EXIF field, keep it.
    }

    /// <summary>The format to decode as, from the file's own name.</summary>
    private static MagickFormat? FormatFromExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".heic" or ".heif" or ".hif" => MagickFormat.Heic,
            ".avif" => MagickFormat.Avif,
            ".jxl" => MagickFormat.Jxl,
            ".webp" => MagickFormat.WebP,
            ".png" => MagickFormat.Png,
            ".jpeg" or ".jpg" or ".jfif" => MagickFormat.Jpeg,
            ".tif" or ".tiff" => MagickFormat.Tiff,
            ".bmp" => MagickFormat.Bmp,
            ".gif" => MagickFormat.Gif,
            _ => null,
        };

    /// <summary>Decodes the bytes as the format the file's name gives; an unknown name lets ImageMagick detect it.</summary>
    private static MagickImage Decode(byte[] bytes, MagickReadSettings readSettings, string path)
    {
        if (FormatFromExtension(path) is { } format) readSettings.Format = format;
        return new MagickImage(bytes, readSettings);
    }

    /// <summary>Reads a file without locking it out, so it can be converted while it is still being imported or synced.</summary>
    private static byte[] ReadAllBytesShared(string path)
    {
        // Other programs may keep writing, renaming or deleting the file while it is being read.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan);
        // Sized once from the length at open. If the file shrinks, ReadExactly throws and the read
        // fails.
        var b = new byte[f.Length];
        f.ReadExactly(b);
        return b;
    }

    private static ConversionResult Fail(string input, string message, string? detail, long inputBytes = 0) =>
        new() { InputPath = input, Status = ConversionStatus.Failed, Message = message, TechnicalDetail = detail, InputBytes = inputBytes };

    /// <param name="saving">True once the image is being encoded and saved, so errors are reported as save failures.</param>
    public static string Explain(Exception ex, bool saving = false) => ex switch
    {
        MagickResourceLimitErrorException => "This image is too large to convert.",
        MagickCorruptImageErrorException or MagickMissingDelegateErrorException
            or MagickCoderErrorException or MagickBlobErrorException
            when !saving => "This photo is damaged or isn't a real image file.",
        MagickCorruptImageErrorException or MagickMissingDelegateErrorException
            or MagickCoderErrorException or MagickBlobErrorException
            => "This photo couldn't be saved in that format.",
        UnauthorizedAccessException when !saving => "Windows didn't allow opening this file. Check that you have permission to read it.",
        UnauthorizedAccessException => "Windows didn't allow saving here. Choose another folder under 'Save to'.",
        FileNotFoundException or DirectoryNotFoundException when !saving => "This file was moved or deleted.",
        FileNotFoundException or DirectoryNotFoundException => "The folder to save in isn't available. Check that the drive is connected, or choose another folder under 'Save to'.",
        PathTooLongException => "The folder path is too long. Choose a shorter 'Save to' folder.",
        IOException io => (io.HResult & 0xFFFF) switch
        {
            0x70 or 0x27 => "Your disk is full. Free up some space and try again.",
            0x13 => "This drive is write-protected. Choose another folder under 'Save to'.",
            0x20 or 0x21 => saving ? "The converted copy is open in another program. Close it and try again."
                                   : "The file is open in another program. Close it and try again.",
            >= 0x166 and <= 0x194 or 0x1AA => "This photo is stored online and couldn't be downloaded. Go online, or right-click it and choose 'Always keep on this device'.",
            0x35 or 0x3B or 0x40 or 0x43 or 0x4CF => "The network drive isn't responding. Check the connection and try again.",
            0x15 => "The drive isn't ready. Check that it is connected and try again.",
            _ => saving ? "Couldn't save the converted copy." : "Couldn't read this file.",
        },
        MagickException => "This photo couldn't be converted.",
        _ => "Something went wrong with this photo.",
    };
}
