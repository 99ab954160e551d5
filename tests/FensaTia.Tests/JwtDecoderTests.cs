/*
 * Checks that JwtDecoder splits a token into its parts and reads the time claims, and that it
 * tells text that is not a token apart from a token with a bad segment.
 */
using FensaTia.Services;

namespace FensaTia.Tests;

public class JwtDecoderTests
{
    /// <summary>
    /// Builds unpadded base64url: standard Base64 with '=' trimmed, and '+' and '/' replaced by '-'
    /// and '_'.
    /// </summary>
    private static string Segment(string json) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void DecodesHeaderPayloadAndTheTimeClaims()
    {
        var token = Segment("""{"alg":"HS256","typ":"JWT"}""") + "." +
                    Segment("""{"sub":"사용자","iat":1700000000,"exp":1700003600.9}""") + ".c2ln";

        // The surrounding space and line break must be trimmed. The fractional exp comes back as
        // whole seconds.
        var result = JwtDecoder.Decode(" " + token + "\n");

        Assert.NotNull(result);
        Assert.Equal("HS256", result.Algorithm);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), result.IssuedAt);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700003600), result.Expires);
        Assert.Contains("\"sub\": \"사용자\"", result.Payload);
        Assert.Equal("c2ln", result.Signature);
    }

    [Fact]
    public void RejectsWhatIsNotAJwt_AndMarksACorruptSegment()
    {
        Assert.Null(JwtDecoder.Decode(""));
        Assert.Null(JwtDecoder.Decode("no-dots-here"));
        Assert.Null(JwtDecoder.Decode("a.b.c.d"));

        // Two segments with an invalid payload still decode. The marker stands in for the payload,
        // and the missing signature reads as empty.
        var result = JwtDecoder.Decode(Segment("""{"alg":"none"}""") + ".!!!");

        Assert.NotNull(result);
        Assert.Equal(JwtDecoder.DecodeFailed, result.Payload);
        Assert.Equal("", result.Signature);
        Assert.Null(result.Expires);
    }
}
