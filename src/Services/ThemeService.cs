/*
 * Switches the app's colours among six named themes, each pairing a key with a light or dark
 * palette. Apply looks up the key, falling back to the first option for unknown keys, and writes
 * Color and frozen brush resources under fixed names into the application resources. It also adds
 * colours derived from the palette, fixed per-mode syntax colours and shadow opacities, then
 * records the applied key in Current. DefaultFor and IsDark use the same key lookup for choosing
 * themes when the mode switches.
 */
using System.Windows;
using System.Windows.Media;

namespace FensaTia.Services;

/// <summary>프로그램 전체의 색상을 바꾼다.</summary>
public static class ThemeService
{
    public const string Minimal = "minimal";
    public const string Soft = "soft";
    public const string Gray = "gray";
    public const string Midnight = "midnight";
    /// <summary>
    /// The key for Charcoal is "dark", not its member name, and Apply and DefaultFor match on these
    /// keys.
    /// </summary>
    public const string Charcoal = "dark";
    public const string DarkGray = "darkgray";

    public static readonly IReadOnlyList<ThemeOption> Options =
    [
        new(Minimal, "최소주의", "밝은 바탕, 낮은 대비, 파랑 강조", LightTheme.Minimal),
        new(Soft, "소프트", "부드러운 중간 회색, 차분한 강조", LightTheme.Soft),
        new(Gray, "회색", "전체에 회색 톤을 입힌 밝은 테마", LightTheme.Gray),
        new(Midnight, "미드나잇", "VS Code 계열의 낮은 대비 어두운 테마", DarkTheme.Midnight),
        new(Charcoal, "다크", "숯색 바탕과 파란 강조", DarkTheme.Charcoal),
        new(DarkGray, "다크 그레이", "높은 대비와 밝은 강조색", DarkTheme.DarkGray),
    ];

    /// <summary>지금 적용된 테마.</summary>
    public static string Current { get; private set; } = Minimal;

    /// <summary>
    /// An unknown key falls back to the first option, Minimal, so it reports false.
    /// </summary>
    public static bool IsDark(string key) =>
        (Options.FirstOrDefault(o => o.Key == key) ?? Options[0]).Palette.IsDark;

    /// <summary>라이트/다크 모드가 바뀌었을 때 그쪽 모드의 마지막 테마.
    /// 저장된 이름이 아직 없을 수도 있으므로 그 모드의 기본 테마로 보낸다.</summary>
    public static string DefaultFor(bool dark, string saved)
    {
        // A saved key is kept only if it exists and belongs to the requested mode;
        // DefaultFor(true, "soft") gives "dark" because Soft is light.
        return Options.FirstOrDefault(o => o.Key == saved && o.Palette.IsDark == dark)?.Key
               ?? (dark ? Charcoal : Minimal);
    }

    public static void Apply(string key)
    {
        // With an unknown key Current becomes the first option's key, not the key passed in.
        ThemeOption option = Options.FirstOrDefault(o => o.Key == key) ?? Options[0];
        ThemePalette p = option.Palette;
        ResourceDictionary res = Application.Current.Resources;

        // Each Set writes two resources, such as "BgColor" and "BgBrush".
        Set(res, "Bg", p.Bg);
        Set(res, "Panel", p.Panel);
        Set(res, "PanelSoft", p.PanelSoft);
        Set(res, "Line", p.Line);
        Set(res, "Text", p.Text);
        Set(res, "TextMuted", p.TextMuted);
        Set(res, "Primary", p.Primary);
        Set(res, "PrimaryHover", p.PrimaryHover);
        Set(res, "PrimarySoft", p.PrimarySoft);
        Set(res, "Danger", p.Danger);
        Set(res, "Success", p.Success);
        Set(res, "Warning", p.Warning);
        Set(res, "OnPrimary", p.OnPrimary);

        // 팔레트에 없으면 예전 색 계산을 유지한다
        Set(res, "SegmentSelected", p.SegmentSelected ?? p.PrimarySoft);
        Set(res, "SegmentSelectedText", p.SegmentSelectedText ?? p.Primary);
        // The focus ring is the channel average of the selected segment colour and Primary:
        // (200,220,255) and (0,100,200) give (100,160,227).
        Set(res, "FocusRing", Mix(p.SegmentSelected ?? p.PrimarySoft, p.Primary));

        // Syntax colours depend only on light or dark, not on the chosen palette.
        SetBrush(res, "JsonPropertyBrush", p.IsDark ? Rgb(0x9CDCFE) : Rgb(0x0451A5));
        SetBrush(res, "JsonStringBrush", p.IsDark ? Rgb(0xCE9178) : Rgb(0xA31515));
        SetBrush(res, "JsonNumberBrush", p.IsDark ? Rgb(0xB5CEA8) : Rgb(0x098658));
        SetBrush(res, "JsonBooleanBrush", p.IsDark ? Rgb(0x569CD6) : Rgb(0x0000FF));
        SetBrush(res, "JsonPunctuationBrush", p.TextMuted);
        // JWT 의 세 조각도 같은 식으로 모드마다 고정된 색을 쓴다
        SetBrush(res, "JwtHeaderBrush", p.IsDark ? Rgb(0xFF6B9A) : Rgb(0xC2185B));
        SetBrush(res, "JwtPayloadBrush", p.IsDark ? Rgb(0xD18CFF) : Rgb(0x7B1FA2));
        SetBrush(res, "JwtSignatureBrush", p.IsDark ? Rgb(0x4FC3F7) : Rgb(0x0277BD));
        // 글자색이 아니라 배경색을 쓰므로 팔레트의 상태색을 반투명하게 바른다
        SetBrush(res, "DiffAddBrush", WithAlpha(p.Success, p.IsDark ? (byte)0x33 : (byte)0x26));
        SetBrush(res, "DiffDelBrush", WithAlpha(p.Danger, p.IsDark ? (byte)0x33 : (byte)0x26));

        SetBrush(res, "SearchHitBrush", WithAlpha(p.Primary, p.IsDark ? (byte)0x55 : (byte)0x40));

        // Stored as plain doubles, not brushes.
        res["PopupShadowOpacity"] = p.IsDark ? 0.42 : 0.18;
        res["SurfaceShadowOpacity"] = p.IsDark ? 0.25 : 0.05;

        Current = option.Key;
    }

    private static void Set(ResourceDictionary res, string name, Color color)
    {
        res[name + "Color"] = color;
        SetBrush(res, name + "Brush", color);
    }

    private static void SetBrush(ResourceDictionary res, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be changed, which lets WPF share it across threads and skip change
        // tracking.
        brush.Freeze();
        res[key] = brush;
    }

    /// <summary>
    /// Integer division truncates each channel, so 255 and 200 give 227.
    /// </summary>
    private static Color Mix(Color a, Color b) =>
        Color.FromRgb((byte)((a.R + b.R) / 2), (byte)((a.G + b.G) / 2), (byte)((a.B + b.B) / 2));

    private static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>24비트 RGB 값 → 색.</summary>
    internal static Color Rgb(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}

public sealed record ThemeOption(string Key, string Label, string Description, ThemePalette Palette);
