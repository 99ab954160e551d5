using static FensaTia.Services.ThemeService;

namespace FensaTia.Services;

/// <summary>밝은 테마의 팔레트. 글자색은 바탕과 패널 위에서 4.5:1 이상으로 읽히게 골랐다.</summary>
public static class LightTheme
{
    /// <summary>밝은 바탕, 낮은 대비, 파랑 강조.</summary>
    public static readonly ThemePalette Minimal = new(
        Bg: Rgb(0xFFFFFF), Panel: Rgb(0xF7F8FA), PanelSoft: Rgb(0xEEF1F5), Line: Rgb(0xDDE1E7),
        Text: Rgb(0x1F2328), TextMuted: Rgb(0x5F6670),
        Primary: Rgb(0x2563EB), PrimaryHover: Rgb(0x1D4ED8), PrimarySoft: Rgb(0xE6EEFD),
        Danger: Rgb(0xC62828), Success: Rgb(0x2E7D32), Warning: Rgb(0xA15C00),
        OnPrimary: Rgb(0xFFFFFF), IsDark: false);

    /// <summary>부드러운 중간 회색, 차분한 강조.</summary>
    public static readonly ThemePalette Soft = new(
        Bg: Rgb(0xECEDEF), Panel: Rgb(0xF5F6F7), PanelSoft: Rgb(0xE2E4E8), Line: Rgb(0xCDD1D7),
        Text: Rgb(0x2A2E35), TextMuted: Rgb(0x555C66),
        Primary: Rgb(0x46689B), PrimaryHover: Rgb(0x3A5A88), PrimarySoft: Rgb(0xDEE6F2),
        Danger: Rgb(0xA83A34), Success: Rgb(0x356E43), Warning: Rgb(0x855B0F),
        OnPrimary: Rgb(0xFFFFFF), IsDark: false);

    /// <summary>전체에 회색 톤을 입힌 밝은 테마.</summary>
    public static readonly ThemePalette Gray = new(
        Bg: Rgb(0xE4E5E7), Panel: Rgb(0xEEEFF1), PanelSoft: Rgb(0xD8DADD), Line: Rgb(0xC2C5CA),
        Text: Rgb(0x1E2023), TextMuted: Rgb(0x4E5259),
        Primary: Rgb(0x4A586C), PrimaryHover: Rgb(0x3C485A), PrimarySoft: Rgb(0xCDD3DC),
        Danger: Rgb(0xA33434), Success: Rgb(0x336A40), Warning: Rgb(0x7A5410),
        OnPrimary: Rgb(0xFFFFFF), IsDark: false);
}
