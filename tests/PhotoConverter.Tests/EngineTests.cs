/*
 * Calls PhotoConverterEngine.Convert on single files made with Magick.NET, then reads the outputs
 * back with it. The tests check format, flattening, resizing, metadata and the message for each
 * kind of bad input. Convert writes every output into the test's own folder and uses default
 * options unless given others.
 */
using ImageMagick;
using PhotoConverter.Core;

namespace PhotoConverter.Tests;

public class EngineTests
{
    private readonly PhotoConverterEngine _engine = new();
    private readonly string _dir = TestSetup.NewFolder();

    private ConversionResult Convert(string input, string output, ConversionOptions? options = null) =>
        _engine.Convert(input, Path.Combine(_dir, output), options ?? new ConversionOptions());

    [Fact]
    public void TransparentPngBecomesJpgFlattenedOnWhite()
    {
        var input = TestSetup.Photo(_dir, "clear.png", fill: MagickColors.Transparent);
        var result = Convert(input, "clear.jpg");

        Assert.Equal(ConversionStatus.Converted, result.Status);
        using var jpg = new MagickImage(result.OutputPath!);
        Assert.Equal(MagickFormat.Jpeg, jpg.Format);
        // JPEG has no alpha, so transparent pixels must come out white. The 250 threshold leaves
        // room for compression.
        var corner = jpg.GetPixels().GetPixel(60, 40).ToColor()!;
        Assert.True(corner.R > 250 && corner.G > 250 && corner.B > 250);
    }

    [Fact]
    public void SizePresetShrinksLargePhotoAndKeepsSmallOne()
    {
        var options = new ConversionOptions { Size = SizePreset.Small };
        var large = Convert(TestSetup.Photo(_dir, "large.png", 2000, 1000), "large.jpg", options);
        var small = Convert(TestSetup.Photo(_dir, "small.png", 800, 600), "small.jpg", options);

        // The 2000-pixel side drops to 1280 and the other follows: 1000 × 1280 / 2000 = 640,
        // keeping the 2:1 shape. 800 × 600 already fits and is not enlarged.
        Assert.Equal((1280, 640), (large.Width, large.Height));
        Assert.Equal((800, 600), (small.Width, small.Height));
    }

    [Fact]
    public void RemoveLocationTakesGpsOutAndKeepsTheRest()
    {
        var input = Path.Combine(_dir, "gps.jpg");
        using (var image = new MagickImage(MagickColors.Gray, 32, 32))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "TestCam");
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            image.SetProfile(exif);
            image.Write(input);
        }

        // Default options keep the whole EXIF profile, GPS included. RemoveLocation drops the GPS
        // tags but keeps Make.
        var kept = Convert(input, "kept.jpg");
        var removed = Convert(input, "removed.jpg", new ConversionOptions { RemoveLocation = true });

        using var keptImage = new MagickImage(kept.OutputPath!);
        using var removedImage = new MagickImage(removed.OutputPath!);
        Assert.NotNull(keptImage.GetExifProfile()!.GetValue(ExifTag.GPSLatitudeRef));
        Assert.Null(removedImage.GetExifProfile()!.GetValue(ExifTag.GPSLatitudeRef));
        Assert.Equal("TestCam", removedImage.GetExifProfile()!.GetValue(ExifTag.Make)!.Value);
    }

    [Fact]
    public void EmptyMissingAndDamagedFilesEachGiveTheirMessage()
    {
        var empty = Path.Combine(_dir, "empty.jpg");
        File.WriteAllBytes(empty, []);
        var damaged = Path.Combine(_dir, "damaged.png");
        File.WriteAllText(damaged, "not a picture at all");

        Assert.Equal("This file is empty.", Convert(empty, "1.jpg").Message);
        // A path that never existed gets the moved-or-deleted message.
        Assert.Equal("This file was moved or deleted.", Convert(Path.Combine(_dir, "gone.jpg"), "2.jpg").Message);
        var result = Convert(damaged, "3.jpg");
        Assert.Equal(ConversionStatus.Failed, result.Status);
        Assert.Equal("This photo is damaged or isn't a real image file.", result.Message);
        // A failed conversion leaves no partial output behind.
        Assert.False(File.Exists(Path.Combine(_dir, "3.jpg")));
    }
}
