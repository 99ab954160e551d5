using System.Text.Json;

namespace FensaTia.Services;

/// <summary>JWT 한 건을 헤더·페이로드·서명으로 나누어 본문을 보기 좋은 글로 바꾼다</summary>
/// <remarks>서명은 검증하지 않는다. 받은 서명 조각은 그대로 돌려준다.</remarks>
public static class JwtDecoder
{
    /// <summary>본문이 손상된 조각 대신 화면에 낼 글</summary>
    public const string DecodeFailed = "[디코드 실패]";

    /// <summary>JWT 한 건의 해석 결과</summary>
    /// <param name="Header">헤더</param>
    /// <param name="Payload">페이로드</param>
    /// <param name="Signature">원본 텍스트 그대로. 검증하지 않는다</param>
    /// <param name="Algorithm">헤더의 <c>alg</c>. 없으면 null</param>
    /// <param name="Expires">페이로드의 <c>exp</c>. 없거나 수치가 아니면 null</param>
    /// <param name="IssuedAt">페이로드의 <c>iat</c>. 없거나 수치가 아니면 null</param>
    public sealed record Result(
        string Header,
        string Payload,
        string Signature,
        string? Algorithm,
        DateTimeOffset? Expires,
        DateTimeOffset? IssuedAt);

    /// <summary>토큰 한 건을 나눈다</summary>
    /// <remarks>비었거나 점으로 두세 조각으로 갈라지지 않으면 JWT 가 아니므로 디코드 시도 없이 null</remarks>
    public static Result? Decode(string token)
    {
        // Empty input still splits into one part, so the length check below rejects it.
        var parts = token.Trim().Split('.');
        // Two parts are accepted too, and the signature is then the empty string.
        if (token.Trim().Length == 0 || parts.Length is < 2 or > 3) return null;
        return new Result(
            Header: DecodeSegment(parts[0]),
            Payload: DecodeSegment(parts[1]),
            Signature: parts.Length == 3 ? parts[2] : "",
            Algorithm: ReadClaim(parts[0], "alg") is { ValueKind: JsonValueKind.String } algorithm
                ? algorithm.GetString()
                : null,
            Expires: ToTime(ReadClaim(parts[1], "exp")),
            IssuedAt: ToTime(ReadClaim(parts[1], "iat")));
    }

    /// <summary>유닉스 초 수치를 UTC 시각으로 바꾼다</summary>
    /// <remarks>
    /// 수치가 아니거나 [DateTimeOffset] 이 담을 수 있는 범위를 벗어나면 null.
    /// 소수부는 버려 초 단위로 맞춘다.
    /// </remarks>
    private static DateTimeOffset? ToTime(JsonElement? value)
    {
        // Bounds are the DateTimeOffset limits in Unix seconds, so FromUnixTimeSeconds below
        // cannot throw for a number that passed.
        if (value is not { ValueKind: JsonValueKind.Number } claim ||
            !claim.TryGetDouble(out var seconds) ||
            seconds < DateTimeOffset.MinValue.ToUnixTimeSeconds() ||
            seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds()) return null;

        // Floor, not truncation: -1.5 becomes -2, one second before -1.
        return DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(seconds));
    }

    /// <summary>한 조각을 Base64url 디코드해 JSON 본문으로 읽은 뒤 들여쓰기로 다시 쓴다</summary>
    /// <remarks>디코드하거나 읽을 수 없으면 <see cref="DecodeFailed"/> 를 낸다.</remarks>
    public static string DecodeSegment(string segment)
    {
        try
        {
            // Only these three exception types become the failure text; anything else still
            // reaches the caller.
            return JsonTools.Format(Base64Tools.Decode(segment));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return DecodeFailed;
        }
    }

    /// <summary><paramref name="segment"/> 의 <paramref name="claim"/> 값을 사본으로 낸다</summary>
    /// <remarks>
    /// 문서는 여기서 해제되므로 값은 사본으로 떼어 낸다.
    /// 객체가 아닌 본문, 손상된 조각, 없는 이름표는 모두 null 이다.
    /// </remarks>
    private static JsonElement? ReadClaim(string segment, string claim)
    {
        try
        {
            // The segment is decoded a second time here, apart from the formatted text.
            using var document = JsonDocument.Parse(Base64Tools.Decode(segment));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(claim, out var value)
                    ? value.Clone()
                    : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
