using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FensaTia.Services;

/// <summary>One captured clipboard entry.</summary>
public sealed class ClipboardItem : INotifyPropertyChanged
{
    /// <summary>Fires when <see cref="Meta"/> should be re-read.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private DateTime _copiedAt;

    /// <summary>
    /// When set, wakes every view showing this entry so its age label follows the
    /// new timestamp.
    /// </summary>
    public DateTime CopiedAt
    {
        get => _copiedAt;
        set
        {
            // The field is set before the notification so listeners read the new age.
            _copiedAt = value;
            RefreshMeta();
        }
    }

    /// <summary>
    /// Re-reads <see cref="Meta"/> without touching the timestamp, so an entry's age
    /// label can be refreshed in place.
    /// </summary>
    public void RefreshMeta() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Meta)));

    public string Text { get; set; } = "";

    [JsonIgnore]
    public string Preview
    {
        get
        {
            // Whitespace runs collapse to one space; the preview is capped at 200 chars.
            var flat = string.Join(' ', Text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
            // Text longer than 200 characters after flattening is cut and marked with an ellipsis.
            return flat.Length > 200 ? flat[..200] + "…" : flat;
        }
    }

    [JsonIgnore]
    public string Meta
    {
        get
        {
            // Uses local time, matching how CopiedAt is always stamped.
            var age = DateTime.Now - CopiedAt;
            var when = age < TimeSpan.FromMinutes(1) ? "방금 전" :
                       age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes}분 전" :
                       age < TimeSpan.FromDays(1) ? $"{(int)age.TotalHours}시간 전" :
                       age < TimeSpan.FromDays(2) ? "어제" : $"{(int)age.TotalDays}일 전";
            return $"{when} · {Text.Length:N0}자";
        }
    }
}
