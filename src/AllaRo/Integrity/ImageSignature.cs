namespace Integrity;

/// <summary>
/// Bayt dizisinin PNG ya da JPEG imzasıyla başlayıp başlamadığını denetler.
/// </summary>
internal static class ImageSignature
{
    internal static bool IsPngOrJpeg(byte[] data)
    {
        // Eight bytes are needed for the full PNG signature; JPEG is checked only against its
        // first three.
        if (data == null || data.Length < 8) return false;
        bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A;
        bool jpeg = data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
        return png || jpeg;
    }
}
