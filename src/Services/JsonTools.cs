using System.Text.Json;
using System.Text.RegularExpressions;

namespace FensaTia.Services;

/// <summary>한 벌의 표기 규칙으로 JSON 을 고쳐 쓰거나 화면에 칠할 조각으로 쪼개는 순수 로직</summary>
public static partial class JsonTools
{
    /// <summary>
    /// One options set keeps every indented output on "\n" line endings whatever the platform, so
    /// the diff and tokenizer see the same lines.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions
    {
        WriteIndented = true,
        NewLine = "\n",
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>텍스트가 온전한 JSON 값 하나인 동안만 본문을 새로 쓴다</summary>
    /// <remarks>
    /// [JsonDocument] 는 한 값만 읽는다. 닫히지 않는 중괄호도, 뒤에 붙은 쉼표도 여기서 막히므로 예외 하나로 틀림을 알린다.
    /// <para>문자열 안의 닫는 중괄호는 본문을 자르지 않는다.</para>
    /// </remarks>
    public static string Format(string json, bool indented = true)
    {
        using var document = JsonDocument.Parse(json);
        // The root element is written out before the using scope disposes the document it points
        // into.
        return JsonSerializer.Serialize(document.RootElement, indented ? Indented : Compact);
    }

    /// <summary>구문 오류를 알림 한 줄로 바꾼다</summary>
    /// <remarks>
    /// BCL 메시지 뒤에 붙는 <c>" LineNumber: … | BytePositionInLine: …"</c> 꼬리는 떼고, 줄과 글자 번호를 1부터 세어 앞에 붙인다.
    /// 줄 번호가 없으면 메시지만 돌려준다.
    /// </remarks>
    /// <param name="ex">[Format] 이 던진 예외</param>
    /// <returns>"줄 번째 줄 열 번째 글자: …" 꼴 한 줄</returns>
    public static string DescribeError(JsonException ex)
    {
        var message = ex.Message;
        // Ordinal search, so the culture cannot change where the position tail is found.
        var at = message.IndexOf(" LineNumber:", StringComparison.Ordinal);
        if (at > 0) message = message[..at].TrimEnd(' ', '|');
        // LineNumber and BytePositionInLine count from zero, so both get one added; a byte
        // position can differ from the character column on multi-byte lines.
        if (ex.LineNumber is not { } line) return message;
        return $"{line + 1}번째 줄 {(ex.BytePositionInLine ?? 0) + 1}번째 글자: {message}";
    }

    /// <summary>토큰의 각 종류를 나눠 잡는 정규표현식</summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item>뒤에 콜론이 붙는 문자열은 객체의 이름</item>
    /// <item>콜론이 붙지 않는 문자열은 값</item>
    /// <item>숫자와 true, false, null</item>
    /// <item>괄호·쉼표·콜론 구분자</item>
    /// </list>
    /// </remarks>
    [GeneratedRegex("""(?<key>"(?:\\.|[^"\\])*")(?=\s*:)|(?<string>"(?:\\.|[^"\\])*")|(?<number>-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)|(?<literal>\b(?:true|false|null)\b)|(?<punct>[{}\[\]:,])""")]
    private static partial Regex TokenRegex();

    /// <summary>본문을 토큰 순서대로 조각으로 늘어뜨린다</summary>
    /// <remarks>
    /// 규칙에 걸리지 않은 문자는 줄바꿈까지 그대로 Text 조각으로 내보내므로, 조각을 이어 붙이면 원문과 같다.
    /// </remarks>
    public static IEnumerable<JsonToken> Tokenize(string text)
    {
        var position = 0;
        foreach (Match m in TokenRegex().Matches(text))
        {
            // Text between matches, whitespace and anything the pattern does not know, goes out
            // unchanged so no character is lost.
            if (m.Index > position) yield return new JsonToken(JsonTokenKind.Text, text[position..m.Index]);
            // The order of the checks follows the order of the alternatives, so a quoted name
            // followed by a colon is reported as a name, not a string.
            var kind =
                m.Groups["key"].Success ? JsonTokenKind.PropertyName :
                m.Groups["string"].Success ? JsonTokenKind.String :
                m.Groups["number"].Success ? JsonTokenKind.Number :
                m.Groups["literal"].Success ? JsonTokenKind.Literal :
                JsonTokenKind.Punctuation;
            yield return new JsonToken(kind, m.Value);
            // Moves past the match; an empty gap yields no Text token.
            position = m.Index + m.Length;
        }

        if (position < text.Length) yield return new JsonToken(JsonTokenKind.Text, text[position..]);
    }
}

/// <summary>[JsonTools.Tokenize] 의 한 조각</summary>
/// <param name="Kind">이 조각의 꼴</param>
/// <param name="Text">본문에서 떠 온 글</param>
public readonly record struct JsonToken(JsonTokenKind Kind, string Text);

/// <summary>[JsonToken] 의 꼴</summary>
public enum JsonTokenKind { Text, PropertyName, String, Number, Literal, Punctuation }
