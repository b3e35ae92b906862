/*
 * Builds a download file name from brand and code and writes an image to disk as JPEG. The image
 * is drawn onto white at its pixel size, converted to 24-bit colour without alpha and encoded at
 * quality 92. The result goes to a temporary file next to the target and is then moved over it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TedarikciPlus;

internal static class ProductPhotoExport
{
    internal static string FileName(string? brand, string? code)
    {
        var text = string.Join(" ", new[] { brand, code }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Brand "Acme" and code "A/B." give "Acme A_B." and then "Acme A_B" once the trailing dot
        // is trimmed.
        text = new string(text.Select(character => char.IsControl(character) || Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        if (text.Length > 120)
            text = text[..120].TrimEnd(' ', '.');
        // Reached when both parts are blank or sanitising leaves nothing.
        if (text.Length == 0)
            text = "urun-gorseli";
        return $"Gorsel-{text}.jpg";
    }

    internal static void SaveJpeg(BitmapSource image, string path)
    {
        // JPEG alfa kanalını desteklemez; şeffaf arka plan beyaza düşürülür.
        var drawing = new DrawingVisual();
        var area = new Rect(0, 0, image.PixelWidth, image.PixelHeight);
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, area);
            context.DrawImage(image, area);
        }
        // At 96 DPI one device-independent unit is one pixel, so the drawn area fills the bitmap
        // exactly.
        var white = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        white.Render(drawing);
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(white, PixelFormats.Bgr24, null, 0)));
        // The finally block removes a temporary file left by a failed write or move. After a
        // successful move the file no longer exists, and the delete does nothing.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = File.Create(temporary))
                encoder.Save(file);
            File.Move(temporary, path, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
