/*
 * Keeps saved requests as an indented JSON list in the app data folder. Load reads it; a corrupt
 * file is moved aside, and any failure is reported through its out parameter. When Load cannot
 * read or move the file it sets _readOnly, and Save then refuses, so a file that could not be read
 * is never overwritten.
 */
using System.IO;
using System.Text.Json;
using FensaTia.Models;

namespace FensaTia.Services;

/// <summary>저장한 요청.</summary>
public static class RestStore
{
    private static readonly string FilePath = Path.Combine(AppSettings.DataFolder, "rest-requests.json");
    /// <summary>
    /// Set only by Load failures and never cleared here, so saving stays off for the rest of the
    /// process.
    /// </summary>
    private static bool _readOnly;

    public static List<SavedRequest> Load(out string? problem)
    {
        problem = null;
        if (!File.Exists(FilePath))
            return [];
        try
        {
            // A file containing JSON null yields an empty list, not null.
            return JsonSerializer.Deserialize<List<SavedRequest>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (JsonException)
        {
            // The corrupt file gets a suffix of local date and time in yyyyMMdd-HHmmss form.
            string broken = FilePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                // Once the file has been moved away, saving stays allowed, and the next Save
                // writes a fresh file.
                File.Move(FilePath, broken);
                problem = "저장한 요청 파일이 깨져 " + Path.GetFileName(broken) + " 로 옮겨 두었습니다.";
            }
            catch (Exception move) when (move is IOException or UnauthorizedAccessException)
            {
                _readOnly = true;
                problem = "저장한 요청 파일이 깨져 읽지 못했습니다. 파일을 보호하기 위해 이번에는 저장하지 않습니다.";
            }
            return [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _readOnly = true;
            problem = "저장한 요청 파일을 열 수 없습니다. 파일을 보호하기 위해 이번에는 저장하지 않습니다.";
            return [];
        }
    }

    public static bool Save(IEnumerable<SavedRequest> requests)
    {
        // A false return means nothing was written.
        if (_readOnly)
            return false;
        try
        {
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(requests, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

internal static class SafeFile
{
    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a ".tmp" sibling first and then replacing the target means a failed write
        // leaves the previous file whole.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
