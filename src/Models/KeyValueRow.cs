using System.ComponentModel;

namespace FensaTia.Models;

/// <summary>한 줄짜리 헤더·파라미터. 표에서 바로 고치므로 바뀔 때마다 알린다.</summary>
public sealed class KeyValueRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _enabled = true;
    private string _key = "";
    private string _value = "";

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; Changed(nameof(Enabled)); }
    }

    public string Key
    {
        get => _key;
        set { _key = value; Changed(nameof(Key)); }
    }

    public string Value
    {
        get => _value;
        set { _value = value; Changed(nameof(Value)); }
    }

    /// <summary>
    /// A detached copy, so editing the table never reaches a saved request or a draft.
    /// </summary>
    public KeyValueRow Clone() => new() { Enabled = Enabled, Key = Key, Value = Value };

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
