/*
 * Turns user input into HTTP requests and readable responses. BuildUrl appends enabled query rows
 * to a URL, keeping any existing query and fragment. NormalizeUrl yields an absolute http or https
 * Uri of the kind SendAsync takes. SendAsync sends the request through one shared HttpClient,
 * times the full round trip, decodes the body with the server's charset and passes it to
 * PrettyIfJson, which formats JSON text and returns anything else unchanged.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FensaTia.Models;

namespace FensaTia.Services;

/// <summary>요청을 보내고 응답을 기다리는 일을 맡는다.</summary>
public static class RestClient
{
    public static readonly string[] Methods = ["GET", "POST", "PUT", "PATCH", "DELETE"];

    /// <summary>보여 줄 응답 본문 상한. 이보다 긴 본문은 잘라서 보여 준다.</summary>
    public const int MaxShownChars = 1_000_000;

    /// <summary>
    /// Every call shares this one client, and cookies are turned off, so a Set-Cookie from one
    /// response never reaches a later request.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        UseCookies = false,           // 요청은 독립적이다 — 서버가 준 쿠키를 다른 요청에 자동으로 붙이지 않는다
    })
    {
        // Because SendAsync reads the whole body before returning, this 30-second limit also
        // covers the download, and a body over the 50 MB buffer cap makes the send fail.
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = 50 * 1024 * 1024,
    };

    /// <summary>쿼리 매개변수를 주소 끝에 붙인다. 기존 쿼리와 해시는 그대로 둔다.</summary>
    public static string BuildUrl(string url, IEnumerable<KeyValueRow> parameters)
    {
        // Disabled rows and rows with an empty key are skipped, and both key and value are
        // percent-encoded, so key "a b" with value "x&y" becomes "a%20b=x%26y".
        string[] pairs =
            [.. parameters.Where(p => p.Enabled && p.Key.Length > 0).Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}")];
        if (pairs.Length == 0)
        {
            return url;
        }

        int fragment = url.IndexOf('#');
        string tail = fragment >= 0 ? url[fragment..] : "";
        string head = fragment >= 0 ? url[..fragment] : url;
        // "?" starts a new query, "&" extends an existing one, and nothing is added when the URL
        // already ends in "?" or "&".
        string joiner = head.Contains('?') ? (head.EndsWith('?') || head.EndsWith('&') ? "" : "&") : "?";
        return head + joiner + string.Join("&", pairs) + tail;
    }

    /// <summary>주소를 검증한다. 없는 프로토콜은 http를 가정한다.</summary>
    public static Uri? NormalizeUrl(string url)
    {
        url = url.Trim();
        if (!Regex.IsMatch(url, "^[a-zA-Z][a-zA-Z0-9+.\\-]*://"))
        {
            url = "http://" + url;
        }

        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri : null;
    }

    public static async Task<RestResponse> SendAsync(string method, Uri uri, IEnumerable<KeyValueRow> headers, string body, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), uri);
        KeyValueRow[] enabled =
            [.. headers.Where(h => h.Enabled && h.Key.Trim().Length > 0)];

        // A body is attached only for non-GET methods with non-empty text, so a body typed for GET
        // is dropped.
        if (method != "GET" && body.Length > 0)
        {
            // The last enabled Content-Type row wins, and the key is trimmed and stripped of a
            // trailing colon, so "content-type:" also matches.
            string? contentType = enabled.LastOrDefault(h =>
                h.Key.Trim().TrimEnd(':').Trim().Equals("Content-Type", StringComparison.OrdinalIgnoreCase))?.Value;

            request.Content = new StringContent(body, Encoding.UTF8);
            // A missing or unparsable Content-Type falls back to application/json with charset
            // utf-8.
            if (!MediaTypeHeaderValue.TryParse(contentType, out MediaTypeHeaderValue? type))
                type = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Content.Headers.ContentType = type;
        }

        foreach (KeyValueRow header in enabled)
        {
            string name = header.Key.Trim().TrimEnd(':').Trim();
            // Content-Type was handled above, so it is skipped here even when there is no body, in
            // which case it is not sent at all.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                continue;
            // A name the request headers refuse, such as a content header, is tried on the
            // content, which exists only when a body was attached; if both refuse, sending stops
            // with a FormatException.
            if (!request.Headers.TryAddWithoutValidation(name, header.Value)
                && request.Content?.Headers.TryAddWithoutValidation(name, header.Value) != true)
                throw new FormatException($"헤더 이름 '{name}' 은(는) 보낼 수 없습니다. 공백이나 특수 문자를 확인해 주십시오.");
        }
        if (!request.Headers.Contains("User-Agent"))           // 최소한의 식별자 — 사용자가 지정했으면 그대로 둔다
        {
            request.Headers.TryAddWithoutValidation("User-Agent", "fensaTia/1.0");
        }

        // The elapsed time covers sending, waiting and reading the whole body.
        Stopwatch watch = Stopwatch.StartNew();
        HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel)
                                                 .ConfigureAwait(false);

        using (response)
        {
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
            watch.Stop();

            Encoding encoding = Encoding.UTF8;
            try
            {
                // Surrounding quotes are removed, as in charset="utf-8"; an empty or missing
                // charset keeps UTF-8.
                if (response.Content.Headers.ContentType?.CharSet is { Length: > 0 } charset)
                    encoding = Encoding.GetEncoding(charset.Trim('"'));     // 서버가 한국어 사이트에서 EUC-KR 같은 걸 내보내기도 한다
            }
            catch (ArgumentException) { }       // 알 수 없는 인코딩 이름 — UTF-8 그대로

            // The size is the byte count after automatic decompression, not the size on the wire.
            return new RestResponse((int)response.StatusCode, response.ReasonPhrase ?? "", watch.ElapsedMilliseconds, bytes.LongLength,
                PrettyIfJson(encoding.GetString(bytes)));
        }
    }

    /// <summary>응답이 JSON이면 다듬은 형태로, 아니면 있는 그대로.</summary>
    public static string PrettyIfJson(string body)
    {
        string trimmed = body.TrimStart();
        // Only text starting with "{" or "[" is tried as JSON; a JsonException returns the
        // original text, and line endings are normalised to the platform's.
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try { return JsonTools.Format(body, true).ReplaceLineEndings(); }
            catch (JsonException) { }
        }
        return body;
    }
}
