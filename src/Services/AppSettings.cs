/*
 * Holds user preferences in one shared instance, Current, which Load replaces from settings.json
 * in the per-user application data folder and Save writes back as indented JSON. Callers change
 * Current's properties between those calls, and nothing here saves on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FensaTia.Services;

/// <summary>Persisted user preferences, stored as JSON next to the data files.</summary>
public sealed class AppSettings
{
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fensaTia");

    private static readonly string FilePath = Path.Combine(DataFolder, "settings.json");

    public static AppSettings Current { get; private set; } = new();

    public string Theme { get; set; } = "minimal";
    public string LightTheme { get; set; } = "minimal";
    public string DarkTheme { get; set; } = "dark";
    public bool Topmost { get; set; }
    public string LastTool { get; set; } = "";
    public double EditorFontSize { get; set; } = 13;
    public List<string> RailOrder { get; set; } = [];
    public List<string> HiddenTools { get; set; } = [];

    public static void Load()
    {
        try
        {
            // A missing file leaves the defaults in place, and a file holding only the JSON
            // literal null also falls back to a fresh default instance.
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file resets every preference to its default.
            Current = new AppSettings();
        }
    }

    public static void Save()
    {
        try
        {
            // Write errors are swallowed, so a failed save changes nothing but leaves the
            // in-memory Current ahead of the file.
            SafeFile.WriteAllText(FilePath,
                JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
