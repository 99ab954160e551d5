using static FensaTia.Services.ThemeService;

namespace FensaTia.Services;

/// <summary>
/// 어두운 테마의 팔레트. 강조색이 밝은 테마는 그 위의 글자를 어둡게 두어 대비를 지킨다.
/// </summary>
public static class DarkTheme
{
    /// <summary>VS Code 계열의 낮은 대비 어두운 테마.</summary>
    public static readonly ThemePalette Midnight = new(
        Bg: Rgb(0x1E1E1E), Panel: Rgb(0x252526), PanelSoft: Rgb(0x2D2D30), Line: Rgb(0x3C3C3C),
        Text: Rgb(0xD4D4D4), TextMuted: Rgb(0x9D9D9D),
        Primary: Rgb(0x3794FF), PrimaryHover: Rgb(0x5AA7FF), PrimarySoft: Rgb(0x1D3550),
        Danger: Rgb(0xF48771), Success: Rgb(0x89D185), Warning: Rgb(0xCCA700),
        OnPrimary: Rgb(0x000000), IsDark: true);

    /// <summary>숯색 바탕과 파란 강조.</summary>
    public static readonly ThemePalette Charcoal = new(
        Bg: Rgb(0x202124), Panel: Rgb(0x292A2D), PanelSoft: Rgb(0x313236), Line: Rgb(0x3F4045),
        Text: Rgb(0xE8EAED), TextMuted: Rgb(0xA0A4AB),
        Primary: Rgb(0x4C8BF5), PrimaryHover: Rgb(0x6A9EF7), PrimarySoft: Rgb(0x1C2A40),
        Danger: Rgb(0xF28B82), Success: Rgb(0x81C995), Warning: Rgb(0xFDD663),
        OnPrimary: Rgb(0x0B1220), IsDark: true);

    /// <summary>높은 대비와 밝은 강조색.</summary>
    public static readonly ThemePalette DarkGray = new(
        Bg: Rgb(0x2B2B2B), Panel: Rgb(0x333333), PanelSoft: Rgb(0x3C3C3C), Line: Rgb(0x5A5A5A),
        Text: Rgb(0xFFFFFF), TextMuted: Rgb(0xC8C8C8),
        Primary: Rgb(0x5CC8FF), PrimaryHover: Rgb(0x85D6FF), PrimarySoft: Rgb(0x1F4A5E),
        Danger: Rgb(0xFF6B6B), Success: Rgb(0x5EE08A), Warning: Rgb(0xFFD24D),
        OnPrimary: Rgb(0x0A0A0A), IsDark: true);
}
