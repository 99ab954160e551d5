using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FensaTia.Services;

/// <summary>XML 보기 탭의 정리·오류 설명.</summary>
public static partial class XmlTools
{
    /// <summary>
    /// Matches the trailing position text that XmlException adds to its message.
    /// </summary>
    [GeneratedRegex(@"\s*Line \d+, position \d+\.\s*$")]
    private static partial Regex PositionSuffix();

    /// <summary>들여쓰기를 넣어 정리한다. 들여쓰기 칸 수는 .NET 설정에 따른다.</summary>
    public static string Format(string xml)
    {
        var doc = XDocument.Parse(xml);
        var body = doc.ToString();
        // XDocument.ToString omits the declaration, so it is written back in front when the source
        // had one.
        return doc.Declaration is null ? body : doc.Declaration + Environment.NewLine + body;
    }

    /// <summary>
    /// XmlException이 문장 끝에 붙이는 행·글자 위치를 떼고, 앞에 "N번째 줄 C번째 글자"로 붙인다.
    /// 예: ("첫 번째 태그는 루트 태그여야 합니다.", 7, 3) → "7번째 줄 3번째 글자: 첫 번째 태그는 루트 태그여야 합니다."
    /// </summary>
    public static string DescribeError(XmlException ex)
    {
        var message = PositionSuffix().Replace(ex.Message, "");
        // LineNumber is 0 when no position is known, so the message is left without a prefix.
        return ex.LineNumber > 0 ? $"{ex.LineNumber}번째 줄 {ex.LinePosition}번째 글자: {message}" : message;
    }
}
