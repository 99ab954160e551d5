/*
 * Checks a remote version.json for a newer release, downloads the installer into a fresh temp
 * folder, verifies its SHA-256 and hands it to msiexec. CheckAsync returns a Release only when
 * Parse accepts the JSON and its normalized version is above Current. DownloadAsync uses that
 * Release for both the file URL and the expected hash. DownloadAsync and CleanUp share the Folder
 * path, so CleanUp removes the downloaded installer. Network failures in CheckAsync and bad JSON
 * in Parse become null rather than exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace FensaTia.Services;

/// <summary>자동 업데이트. 새 버전을 확인해 받고, 설치·정리로 넘겨 준다.</summary>
internal static class UpdateService
{
    private const string Base = "https://updates.example/fensatia";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static readonly string Folder =
        Path.Combine(Path.GetTempPath(), "FensaTia_update");

    /// <summary>실행 중인 프로그램의 버전.</summary>
    public static readonly Version Current = Normalize(
        typeof(UpdateService).Assembly.GetName().Version!);

    public sealed record Release(Version Version, string Sha256, string Notes);

    /// <summary>새 버전이 있으면 그 정보를, 없으면 null을 돌려 준다.</summary>
    public static async Task<Release?> CheckAsync()
    {
        try
        {
            var release = Parse(await Http.GetStringAsync(
                $"{Base}/version.json?t={Environment.TickCount64}"));
            return release is not null && release.Version > Current ? release : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>설치 파일을 받는다. 작업 폴더는 매번 새로 만든다. progress는 0~1.</summary>
    public static async Task<string> DownloadAsync(Release release, IProgress<double> progress)
    {
        // Deleting first means a partial file from an earlier failed download never survives into
        // this one.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        var msi = Path.Combine(Folder, "FensaTia_Setup.msi");

        using (var response = await Http.GetAsync(
            $"{Base}/FensaTia_Setup.msi?v={release.Version}", HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // ContentLength is null when the server sends no length. The 0 fallback then
            // suppresses progress reports instead of dividing by zero.
            var total = response.Content.Headers.ContentLength ?? 0L;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(msi);

            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // For example, after 40960 of 81920 bytes this reports 0.5.
                if (total > 0) progress.Report((double)done / total);
            }
        }

        // Both streams are disposed when the using block above ends, so the hash covers the
        // complete file. Parse lowercased the expected value to match the lowercase hex from
        // Sha256Of.
        if (Sha256Of(msi) != release.Sha256)
            throw new InvalidDataException("받은 설치 파일이 배포된 파일과 달라 적용하지 않았습니다.");
        return msi;
    }

    /// <summary>받은 설치 파일을 조용히 설치하고, 설치 뒤 프로그램을 --updated 인자로 띄우게 한다.</summary>
    public static void Install(string msi)
    {
        // Process.Start returns at once, and this method does not wait for msiexec to finish.
        Process.Start(new ProcessStartInfo("msiexec.exe")
        {
            ArgumentList = { "/i", msi, "/qn", "/norestart", "LAUNCHARGS=--updated" }
        });
    }

    public static void CleanUp()
    {
        try
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 파일이 아직 잠겨 있으면 다음 실행에 치운다.
        }
    }

    internal static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    internal static Release? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "version" key throws KeyNotFoundException, and a non-string value throws
            // InvalidOperationException. Both are caught below and yield null.
            if (!Version.TryParse(root.GetProperty("version").GetString(), out var version))
                return null;
            var sha256 = (root.GetProperty("sha256").GetString() ?? "").ToLowerInvariant();
            // Only 64 hex characters are accepted, which is the length of a SHA-256 digest written
            // in hex.
            if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) return null;
            // The "notes" field is optional, and a missing or null value becomes an empty string.
            var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
            return new Release(Normalize(version), sha256, notes);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Major.Minor.Build만 남긴다. 배포 버전과 자릿수를 맞춘다.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
