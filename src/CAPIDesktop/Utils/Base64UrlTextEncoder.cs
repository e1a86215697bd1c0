/*
 * Converts bytes to and from unpadded URL-safe base64 by wrapping the standard converter and
 * swapping '+' and '/' for '-' and '_'. Empty input gives empty output both ways.
 */
using System;
using CAPIDesktop.Interfaces;

namespace CAPIDesktop.Utils
{
    /// <summary>
    /// A text encoder/decoder that implements the JWT base64url encoding.
    /// </summary>
    public class Base64UrlTextEncoder : ITextEncoder
    {
        public string Encode(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public byte[] Decode(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            return Convert.FromBase64String(Pad(text.Replace('-', '+').Replace('_',
                '/')));
        }

        private static string Pad(string text)
        {
            // Restores the padding that Encode trimmed. Lengths 4k, 4k+2 and 4k+3 get 0, 2 and 1
            // '=', so "AQ" becomes "AQ==" and decodes to the single byte 1. A 4k+1 length gets
            // three and FromBase64String rejects it.
            var padding = 3 - ((text.Length + 3) % 4);
            if (padding == 0)
                return text;
            return text + new string('=', padding);
        }
    }
}
