using System.Text;
using FensaTia.Services;

namespace FensaTia.Tests;

public class Base64Tests
{
    [Fact]
    public void KoreanTextRoundTripsThroughUtf8()
    {
        var encoded = Base64Tools.Encode("안녕하세요, FensaTia");

        Assert.Equal("7JWI64WV7ZWY7IS47JqULCBGZW5zYVRpYQ==", encoded);
        Assert.Equal("안녕하세요, FensaTia", Base64Tools.Decode(encoded));
    }

    [Fact]
    public void UrlSafeUnpaddedInputWithWhitespaceDecodes()
    {
        // "??>" encodes to "Pz8+" in the standard alphabet and "Pz8-" in the URL-safe one.
        Assert.Equal("??>", Base64Tools.Decode("Pz8-"));
        Assert.Equal("ab", Base64Tools.Decode(" YW\nI "));
    }

    [Fact]
    public void BadBase64AndNonUtf8BytesThrowTheirOwnKinds()
    {
        Assert.Throws<FormatException>(() => Base64Tools.Decode("a!b="));
        // 0xFF 0xFE is not valid UTF-8.
        Assert.Throws<DecoderFallbackException>(() => Base64Tools.Decode("//4="));
    }
}
