/*
 * Checks RestClient's URL building and URL checking, and sends real requests to a local
 * HttpListener. Each send test starts HandleOne before SendAsync so the listener is already
 * waiting. It awaits HandleOne afterwards to see the request the server received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FensaTia.Models;
using FensaTia.Services;

namespace FensaTia.Tests;

public class RestClientTests
{
    private static KeyValueRow Row(string key, string value, bool enabled = true) =>
        new() { Key = key, Value = value, Enabled = enabled };

    [Fact]
    public void BuildUrlAddsEnabledEscapedPairsBeforeTheFragment()
    {
        // Only the first and last rows count, because the disabled row and the row with an empty
        // key are skipped. Keys and values are escaped from UTF-8, with a space as %20.
        KeyValueRow[] rows = [Row("q", "a b"), Row("off", "1", enabled: false), Row("", "x"), Row("한", "값")];

        // The pairs join an existing query with '&' and go before any fragment. A bare trailing
        // '?' takes the pairs without an extra '&', and no enabled rows leaves the URL as it was.
        Assert.Equal("http://h/p?q=a%20b&%ED%95%9C=%EA%B0%92#top", RestClient.BuildUrl("http://h/p#top", rows));
        Assert.Equal("http://h/p?x=1&q=a%20b&%ED%95%9C=%EA%B0%92", RestClient.BuildUrl("http://h/p?x=1", rows));
        Assert.Equal("http://h/p?q=a%20b&%ED%95%9C=%EA%B0%92", RestClient.BuildUrl("http://h/p?", rows));
        Assert.Equal("http://h/p", RestClient.BuildUrl("http://h/p", [Row("off", "1", enabled: false)]));
    }

    [Fact]
    public void NormalizeUrlAssumesHttpAndRefusesOtherSchemes()
    {
        // The input is trimmed, a missing scheme becomes http, and Uri adds the root slash. Other
        // schemes, and a URL with no host, give null.
        Assert.Equal("http://example.com/a", RestClient.NormalizeUrl("  example.com/a ")?.ToString());
        Assert.Equal("https://example.com/", RestClient.NormalizeUrl("https://example.com")?.ToString());
        Assert.Null(RestClient.NormalizeUrl("ftp://example.com"));
        Assert.Null(RestClient.NormalizeUrl("http://"));
    }

    [Fact]
    public async Task SendAsyncPostsTheBodyWithItsTypeAndHeaders_AndPrettiesJson()
    {
        using var server = new LoopbackServer();
        var handled = server.HandleOne(Encoding.UTF8.GetBytes("""{"ok":true}"""), "application/json");

        // The Content-Type row reaches the server as the body's type, and the disabled X-Off row
        // is not sent.
        var response = await RestClient.SendAsync("POST", server.Uri,
            [Row("Content-Type", "text/plain; charset=utf-8"), Row("X-Test", "yes"), Row("X-Off", "1", enabled: false)],
            "본문", CancellationToken.None);
        var request = await handled;

        Assert.Equal("POST", request.Method);
        Assert.Equal("본문", request.Body);
        Assert.Equal("text/plain; charset=utf-8", request.ContentType);
        Assert.Equal("yes", request.Headers["X-Test"]);
        Assert.Null(request.Headers["X-Off"]);
        Assert.Equal("fensaTia/1.0", request.Headers["User-Agent"]);
        Assert.Equal(200, response.StatusCode);
        // Bytes counts the 11 bytes of the reply. The body is re-indented because the server named
        // it application/json.
        Assert.Equal(11, response.Bytes);
        Assert.Equal("{" + Environment.NewLine + "  \"ok\": true" + Environment.NewLine + "}", response.Body);
    }

    [Fact]
    public async Task SendAsyncDecodesTheCharsetTheServerNames_AndSendsNoBodyWithGet()
    {
        // Code page 949 can be used only once this provider is registered. The server quotes the
        // charset name.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var server = new LoopbackServer();
        var handled = server.HandleOne(Encoding.GetEncoding(949).GetBytes("안녕하세요"), "text/plain; charset=\"euc-kr\"");

        var response = await RestClient.SendAsync("GET", server.Uri, [], "ignored", CancellationToken.None);
        var request = await handled;

        Assert.Equal("GET", request.Method);
        Assert.Equal("", request.Body);
        Assert.Equal("안녕하세요", response.Body);
        // The five Hangul syllables take two bytes each in that code page, which gives 10. The GET
        // reached the server with no body even though one was passed.
        Assert.Equal(10, response.Bytes);
    }

    /// <summary>An HttpListener on a free loopback port that answers one request.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Uri Uri { get; }

        public LoopbackServer()
        {
            // Port 0 lets the system pick a free port. The probe is then stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Uri.ToString());
            _listener.Start();
        }

        public async Task<(string Method, string Body, string? ContentType, System.Collections.Specialized.NameValueCollection Headers)> HandleOne(
            byte[] reply, string contentType)
        {
            // Waits for one request, reads its body as UTF-8, answers with the given bytes and
            // type, then returns what the client sent.
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            context.Response.ContentType = contentType;
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
            return (context.Request.HttpMethod, body, context.Request.ContentType, context.Request.Headers);
        }

        public void Dispose() => _listener.Close();
    }
}
