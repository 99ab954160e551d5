/*
 * Checks the JSON and XML formatters, and how each turns a parser exception into a Korean message
 * that gives the line and character first.
 */
using System.Text.Json;
using System.Xml;
using FensaTia.Services;

namespace FensaTia.Tests;

public class FormatTests
{
    [Fact]
    public void Json_FormatsIndentedOrOnOneLine_AndKeepsKoreanUnescaped()
    {
        const string input = """{ "이름":"값", "n" : [1, true] }""";

        Assert.Equal("{\n  \"이름\": \"값\",\n  \"n\": [\n    1,\n    true\n  ]\n}", JsonTools.Format(input));
        Assert.Equal("""{"이름":"값","n":[1,true]}""", JsonTools.Format(input, indented: false));
    }

    [Fact]
    public void Json_ErrorTellsLineAndCharacterFromOne_WithoutTheBclTail()
    {
        var error = Assert.ThrowsAny<JsonException>(() => JsonTools.Format("{\n  \"a\": 1,\n}"));

        var text = JsonTools.DescribeError(error);

        Assert.StartsWith("3번째 줄 1번째 글자: ", text);
        Assert.DoesNotContain("LineNumber", text);
    }

    [Fact]
    public void Xml_FormatKeepsTheDeclarationInFront()
    {
        var formatted = XmlTools.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><a><b>x</b></a>");

        // Unlike the JSON output, the XML lines are joined by Environment.NewLine.
        Assert.Equal(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine +
            "<a>" + Environment.NewLine + "  <b>x</b>" + Environment.NewLine + "</a>",
            formatted);
    }

    [Fact]
    public void Xml_ErrorMovesThePositionToTheFront()
    {
        var error = Assert.Throws<XmlException>(() => XmlTools.Format("<a>\n  <b></a>"));

        var text = XmlTools.DescribeError(error);

        Assert.StartsWith($"{error.LineNumber}번째 줄 {error.LinePosition}번째 글자: ", text);
        // The exception's own line and position lead the message, and the position tail at the end
        // of the BCL text must be gone.
        Assert.DoesNotMatch(@"Line \d+, position \d+\.\s*$", text);
    }
}
