using System.IO;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using WindowsOcr = Windows.Media.Ocr.OcrEngine;

namespace FensaTia.Services;

/// <summary>Windows 에 들어 있는 OCR 엔진으로 그림에서 글자를 읽는다.</summary>
public static class OcrEngine
{
    /// <summary>
    /// Korean when that OCR language is installed, otherwise the user's profile languages; the
    /// lines come back joined by line breaks.
    /// </summary>
    public static async Task<string> ExtractAsync(byte[] png, IProgress<string> status)
    {
        status.Report("이미지를 읽는 중…");
        using var stream = new MemoryStream(png).AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // The engine accepts only Bgra8 or Gray8 bitmaps.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        status.Report("OCR 언어를 준비하는 중…");
        var korean = new Language("ko");
        var engine = (WindowsOcr.IsLanguageSupported(korean) ? WindowsOcr.TryCreateFromLanguage(korean) : null)
                     ?? WindowsOcr.TryCreateFromUserProfileLanguages()
                     ?? throw new InvalidOperationException(
                         "설치된 OCR 언어가 없습니다. Windows 설정의 언어 항목에서 한국어 광학 문자 인식을 설치해 주십시오.");

        status.Report("글자를 찾는 중…");
        var result = await engine.RecognizeAsync(bitmap);
        return string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
    }
}
