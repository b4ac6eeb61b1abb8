using System.Text;

namespace Alias.Core;

// The encodings the hosts file is read and written in.
public static class TextCodec
{
    public const string Utf8 = "utf8", Utf8Bom = "utf8bom", Utf16Le = "utf16le", Utf16Be = "utf16be", Latin1 = "latin1";

    // Strict UTF-8, so bytes that are not UTF-8 throw instead of passing for it.
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    // A file starts with one of three marks, or none at all. A file with none is read
    // as UTF-8 if it is, and as one byte per character if it is not.
    public static (string Text, string Enc) Decode(byte[] b)
    {
        // Only the mark decides which encoding is tried; bytes with no mark are tried as UTF-8.
        string enc = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? Utf8Bom
            : b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE ? Utf16Le
            : b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF ? Utf16Be
            : Utf8;
        // Bytes that do not decode throw an ArgumentException and fall through to Latin1.
        try
        {
            string text = enc switch
            {
                Utf8Bom => StrictUtf8.GetString(b, 3, b.Length - 3),
                Utf16Le => new UnicodeEncoding(false, false, true).GetString(b, 2, b.Length - 2),
                Utf16Be => new UnicodeEncoding(true, false, true).GetString(b, 2, b.Length - 2),
                _ => StrictUtf8.GetString(b),
            };
            // only a text that writes back to the very same bytes is taken
            if (Encode(text, enc).SequenceEqual(b)) return (text, enc);
        }
        catch (ArgumentException) { }

        // Latin1 maps every byte to one character, so this never fails and writes back the same
        // bytes. An empty array is taken as UTF-8.
        return (Encoding.Latin1.GetString(b), Latin1);
    }

    public static byte[] Encode(string text, string enc)
    {
        switch (enc)
            {
            // The mark is written by hand here; GetBytes never adds one.
            case Utf8Bom:
                var l = new List<byte> { 0xEF, 0xBB, 0xBF };
                l.AddRange(new UTF8Encoding(false).GetBytes(text));
                return l.ToArray();
            case Utf16Le:
                return [0xFF, 0xFE, .. new UnicodeEncoding(false, false).GetBytes(text)];
            case Utf16Be:
                return [0xFE, 0xFF, .. new UnicodeEncoding(true, false).GetBytes(text)];
            case Latin1:
                return Encoding.Latin1.GetBytes(text);
            default:
                return new UTF8Encoding(false).GetBytes(text);
        }
    }

    // For ANSI: a character only fits if it is one byte. Letting a character that
    // does not fit through would put a different name in the file without saying so.
    public static bool Fits(string text, string enc) => enc == Latin1
        ? text.All(c => c <= 0xFF)
        : ((Func<bool>)(() => { try { StrictUtf8.GetByteCount(text); return true; } catch (ArgumentException) { return false; } }))();

    public static string Name(string enc) => enc switch
    {
        Utf8Bom => "UTF-8 with byte-order mark",
        Utf16Le => "UTF-16 (little endian)",
        Utf16Be => "UTF-16 (big endian)",
        Latin1 => "ANSI (one byte per character)",
        _ => "UTF-8"
    };

    /// <summary>
    /// Lower-case hex of the SHA-256 of the bytes, 64 characters.
    /// </summary>
    public static string Sha(byte[] b) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
}
