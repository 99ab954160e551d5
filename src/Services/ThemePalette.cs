using System.Windows.Media;

namespace FensaTia.Services;

/// <summary>테마 하나를 이루는 색상 묶음. 화면은 이 이름으로만 색을 참조한다.</summary>
public sealed record ThemePalette(
    Color Bg, Color Panel, Color PanelSoft, Color Line,
    Color Text, Color TextMuted,
    Color Primary, Color PrimaryHover, Color PrimarySoft,
    Color Danger, Color Success, Color Warning,
    Color OnPrimary, bool IsDark,
    // 세그먼트 버튼(링크작성기 타입·고정링크 등)이 선택됐을 때의 배경·글자색.
    // null이면 Primary / OnPrimary를 쓴다. 일반 버튼 강조에는 쓰지 않는다.
    Color? SegmentSelected = null,
    Color? SegmentSelectedText = null);
