/*
 * Checks UpdateService.Parse on a usable release file and on files it must turn down.
 */
using FensaTia.Services;

namespace FensaTia.Tests;

public class UpdateServiceTests
{
    private const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    [Fact]
    public void ParseReadsVersionHashAndNotes()
    {
        var release = UpdateService.Parse($$"""{"version":"1.4","sha256":"{{Hash}}","notes":"고침"}""");

        Assert.NotNull(release);
        // A two-part version comes back with build 0, and the hash is lowercased.
        Assert.Equal(new Version(1, 4, 0), release.Version);
        Assert.Equal(Hash.ToLowerInvariant(), release.Sha256);
        Assert.Equal("고침", release.Notes);
    }

    [Theory]
    [InlineData("""{"version":"1.4","sha256":"abc"}""")]
    [InlineData("""{"version":"x","sha256":"ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789"}""")]
    [InlineData("""{"sha256":"ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789"}""")]
    [InlineData("""{"version":2,"sha256":"x"}""")]
    [InlineData("not json")]
    public void ParseRefusesAnUnusableFile(string json)
    {
        // A short hash, a version that cannot be read, a missing version and text that is not JSON
        // all give null rather than an exception.
        Assert.Null(UpdateService.Parse(json));
    }
}
