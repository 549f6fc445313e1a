/*
 * Turns bytes into 5-bit symbols, high bits first, each looked up in a table string, with no
 * padding.
 */
using System.Security.Cryptography;
using System.Text;
using CalvaTo.Licensing.Resources;

namespace Codecs;

internal static class Base32Encoder
{
    public static string ToBase32(byte[] b)
    {
        var c = new StringBuilder();
        var d = 0; var e = 0;
        foreach (var h in b)
        {
            d = (d << 8) | h; e += 8;
            while (e >= 5)
            {
                e -= 5;
                c.Append(StringTable.GetString00()[(d >> e) & 0x1F]);
            }
        }
        // Leftover bits are zero-filled on the right, so 12 bytes (96 bits) give 19 symbols plus
        // this one.
        if (e > 0) c.Append(StringTable.GetString00()[(d << (5 - e)) & 0x1F]);
        return c.ToString();
    }
}
