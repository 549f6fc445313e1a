/*
 * Converts bytes to and from URL-safe Base64 with no '=' padding: encoding strips the padding and
 * swaps '+' and '/' for '-' and '_', and decoding reverses both.
 */
using CalvaTo.Licensing.Resources;

namespace Codecs;

internal static class Base64UrlCodec
{
    public static string ToBase64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string b)
    {
        var c = b.Replace('-', '+').Replace('_', '/');
        // A remainder of 2 or 3 gets padding from the table; other lengths pass as they are, and
        // invalid ones make Convert throw.
        switch (c.Length % 4)
        {
            case 2: c += StringTable.GetString01(); break;
            case 3: c += StringTable.GetString02(); break;
        }
        return Convert.FromBase64String(c);
    }
}
