using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FensaTia.Infrastructure;

/// <summary>
/// Reading an image that is on the clipboard. Several different tools accept images this way, so
/// this is one place to pull the pixels out of an all-formats paste instead of each tool doing it.
/// </summary>
internal static class ClipboardImage
{
    /// <summary>
    /// Lowercase entries only, because IsImageFile lowercases the extension before comparing.
    /// </summary>
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    /// <summary>
    /// Goes by the extension alone and never opens the file, so a mislabelled file still fails
    /// later in FromFile.
    /// </summary>
    public static bool IsImageFile(string path)
        => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// The copied screenshot / picture, or null when there is no image at all on the clipboard.
    /// A copied image file comes first, read from disk with its original pixels.
    /// </summary>
    public static BitmapSource? FromClipboard()
    {
        // Null here means nothing readable was handed back, and the method then reports no image.
        var data = Clipboard.GetDataObject();
        if (data == null)
            return null;

        // Some apps put the file path on the clipboard next to a scaled preview; the file holds the original.
        if (data.GetData(DataFormats.FileDrop) is string[] paths &&
            paths.FirstOrDefault(IsImageFile) is { } image)
            return FromFile(image);

        // The physical pixels for a screenshot: the "PNG" format keeps alpha, CF_DIB usually does not.
        BitmapSource? fromPng = null;
        BitmapSource? fromDib = null;
        try
        {
            // OnLoad decodes the whole stream before the using block disposes it, so the frame
            // outlives the clipboard stream.
            if (data.GetData("PNG") is Stream png)
                using (png)
                    fromPng = ToFrozenCopy(BitmapDecoder.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException) { }
        // Tried even when the PNG read succeeded, so the size comparison below can pick the larger
        // copy.
        try
        {
            if (data.GetData(DataFormats.Dib) is Stream dib)
                using (dib)
                    fromDib = DecodeDib(dib);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { }

        // When both are there, the PNG is kept unless the DIB is the larger copy.
        if (fromPng != null && fromDib != null)
            return (long)fromDib.PixelWidth * fromDib.PixelHeight <= (long)fromPng.PixelWidth * fromPng.PixelHeight
                ? fromPng
                : fromDib;
        // Only one of the two decoded at this point, so whichever is not null is returned.
        if (fromPng != null || fromDib != null)
            return fromPng ?? fromDib;

        // Otherwise whatever bitmap WPF itself can make of the clipboard.
        return Clipboard.ContainsImage() && Clipboard.GetImage() is { } bitmap ? ToFrozenCopy(bitmap) : null;
    }

    /// <summary>
    /// Decodes the whole file at once, so the file is not kept open afterwards. Frozen.
    /// </summary>
    public static BitmapSource? FromFile(string path)
    {
        // BeginInit and EndInit bracket every property set, because UriSource is only read at
        // EndInit.
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // Ignoring the embedded profile gives the file's pixel values unchanged, matching what the
        // clipboard paths return.
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bitmap.UriSource = new Uri(path);
        bitmap.EndInit();
        // Frozen so the bitmap can be handed across threads and cannot be changed by a caller.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>PNG encoding of the image, for writing a copied image out as a file.</summary>
    public static byte[] ToPng(BitmapSource image)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using MemoryStream memory = new();
        // Save writes the single frame in full before ToArray copies the bytes out.
        encoder.Save(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Uncompressed 24- or 32-bit DIB to Bgr32, or null for anything else. Frozen.
    /// </summary>
    private static BitmapSource? DecodeDib(Stream source)
    {
        using MemoryStream memory = new();
        source.CopyTo(memory);
        byte[] data = memory.ToArray();
        // 40 bytes is the smallest header whose fields are read below; anything shorter is no
        // usable DIB.
        if (data.Length < 40)
            return null;
        int headerSize = BitConverter.ToInt32(data, 0);
        int width = BitConverter.ToInt32(data, 4);
        int height = BitConverter.ToInt32(data, 8);
        // Bit count is a 16-bit field at offset 14, and compression is the 32-bit field after it.
        int bitCount = BitConverter.ToUInt16(data, 14);
        int compression = BitConverter.ToInt32(data, 16);
        // Rejects 1-, 4-, 8- and 16-bit images, so no palette or 5-6-5 layout has to be handled.
        if (width <= 0 || height == 0 || bitCount is not (24 or 32))
            return null;
        // A positive height stores the bottom row first; a negative one stores rows top-down.
        bool bottomUp = height > 0;
        int absoluteHeight = Math.Abs(height);

        // Palettes were ruled out above, so pixels start after the header, plus three channel
        // masks when BI_BITFIELDS follows a 40-byte header.
        int offset = headerSize + (compression == 3 && headerSize == 40 ? 12 : 0);
        // Rows are padded to whole 32-bit words, e.g. width 3 at 24 bits: (72 + 31) / 32 * 4 = 12
        // bytes.
        int sourceStride = (width * bitCount + 31) / 32 * 4;
        // The long multiply keeps a huge declared size from overflowing and slipping past this
        // bounds check.
        if (offset + (long)sourceStride * absoluteHeight > data.Length)
            return null;

        int sourceBytes = bitCount / 8;
        int targetStride = width * 4;
        // Bgr32 needs 4 bytes per pixel with no row padding, so the stride is simply width * 4.
        byte[] pixels = new byte[targetStride * absoluteHeight];
        for (int row = 0; row < absoluteHeight; row++)
        {
            // Bottom-up rows are read in reverse, so row 0 of the output is always the top of the
            // image.
            int sourceRow = offset + (bottomUp ? absoluteHeight - 1 - row : row) * sourceStride;
            int target = row * targetStride;
            for (int column = 0; column < width; column++)
            {
                // Only blue, green and red are copied; the fourth byte stays zero, which Bgr32
                // ignores.
                pixels[target + column * 4] = data[sourceRow + column * sourceBytes];
                pixels[target + column * 4 + 1] = data[sourceRow + column * sourceBytes + 1];
                pixels[target + column * 4 + 2] = data[sourceRow + column * sourceBytes + 2];
            }
        }
        BitmapSource frozen = BitmapSource.Create(width, absoluteHeight, 96, 96,
            PixelFormats.Bgr32, null, pixels, targetStride);
        frozen.Freeze();
        return frozen;
    }

    /// <summary>
    /// Identical pixels in one uncompressed format, detached from the clipboard's memory and safe
    /// to keep after the user copies something else. Frozen.
    /// </summary>
    private static BitmapSource ToFrozenCopy(BitmapSource source)
    {
        // Bgra32 keeps any alpha the source had, while Bgr32 would drop it.
        FormatConvertedBitmap converted = new(source, PixelFormats.Bgra32, null, 0);
        int stride = converted.PixelWidth * 4;
        byte[] pixels = new byte[stride * converted.PixelHeight];
        // CopyPixels forces the decode now and takes the pixels out of memory the clipboard still
        // owns.
        converted.CopyPixels(pixels, stride, 0);
        BitmapSource copy = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96,
            PixelFormats.Bgra32, null, pixels, stride);
        copy.Freeze();
        return copy;
    }
}
