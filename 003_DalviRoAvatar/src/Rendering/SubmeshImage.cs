/*
 * Decodes an encoded image held in memory into a flat BGRA32 byte array with WPF imaging and
 * reports its size through out parameters. AvatarSubmeshTexture pairs such encoded bytes with an
 * alpha flag, a material and a name.
 */
using System.IO;
using System.Windows.Media.Imaging;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// Una texture per-submesh: immagine codificata + materiale.
/// </summary>
internal sealed class AvatarSubmeshTexture
{
    public byte[]? Png;            // immagine codificata
    public bool HasAlpha;          // canale alpha usabile
    public AvatarMaterial? Material;
    public string Name = "";
}

/// <summary>
/// Decodifica un'immagine codificata → BGRA32.
/// </summary>
internal static class SubmeshImage
{
    /// <summary>BGRA, riga = width*4; width/height 0 se non decodificato.
    /// </summary>
    public static byte[]? Decode(byte[] png, string what, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Null or empty input returns null with both sizes left at 0, and WPF is never called.
        if (png == null || png.Length == 0)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(png, false);
            var frame = new BitmapImage();
            frame.BeginInit();
            frame.StreamSource = ms;
            // OnLoad makes EndInit read the whole image, so the stream can be disposed once the
            // using scope ends.
            frame.CacheOption = BitmapCacheOption.OnLoad;
            frame.EndInit();
            BitmapSource bmp = frame;
            // Any other pixel format is converted so that each pixel takes exactly four bytes,
            // which the stride below relies on.
            if (bmp.Format != System.Windows.Media.PixelFormats.Bgra32)
            {
                bmp = new FormatConvertedBitmap(
                    bmp,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    0.0);
            }

            width = bmp.PixelWidth;
            height = bmp.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            // For a 64×32 image the stride is 256 and the buffer is 8192 bytes, with no padding
            // between rows.
            int stride = width * 4;
            var px = new byte[stride * height];
            bmp.CopyPixels(px, stride, 0);
            return px;
        }
        catch (System.Exception ex)
        {
            // Any decode failure is logged with the caller's label from what and becomes a null
            // result instead of an exception.
            Log.Warn($"Texture '{what}' non decodificata: {ex.Message}");
            return null;
        }
    }
}
