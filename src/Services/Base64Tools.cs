using System;
using System.Text;

namespace FensaTia.Services;

/// <summary>Base64 transcoding for byte presentation, protocol fields, and tokens.</summary>
public static class Base64Tools
{
    /// <summary>A decoder that refuses invalid sequences rather than replacing them.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Encode(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>Decodes both the standard and the URL-safe (RFC 4648 §5) alphabets.</summary>
    public static string Decode(string base64)
    {
        // Two extra characters leave room for the padding added below.
        var normalized = new StringBuilder(base64.Length + 2);
        foreach (var character in base64)
        {
            if (char.IsWhiteSpace(character))
                continue;

            normalized.Append(character switch
            {
                '-' => '+',
                '_' => '/',
                _ => character,
            });
        }

        // Padding is restored so unpadded URL-safe input decodes; for example a 6-character string
        // gets two '='.
        while (normalized.Length % 4 != 0)
            normalized.Append('=');

        // Throws FormatException for bad Base64 and DecoderFallbackException for bytes that are
        // not valid UTF-8.
        return StrictUtf8.GetString(Convert.FromBase64String(normalized.ToString()));
    }
}
