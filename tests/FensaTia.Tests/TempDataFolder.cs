using System.Runtime.CompilerServices;

namespace FensaTia.Tests;

/// <summary>
/// AppSettings.DataFolder is fixed when the class first loads and follows the config folder,
/// which is XDG_CONFIG_HOME on Linux; it is pointed at a fresh temporary folder before any test
/// runs, so no test touches the user's own files.
/// </summary>
internal static class TempDataFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fensaTia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}

/// <summary>
/// A test that writes through AppSettings.DataFolder. On Windows that folder follows %APPDATA%,
/// which the test run can't move, so such tests are skipped there rather than touch the user's files.
/// </summary>
internal sealed class DataFolderFactAttribute : FactAttribute
{
    public DataFolderFactAttribute()
    {
        if (OperatingSystem.IsWindows())
            Skip = "Windows에서는 데이터 폴더(%APPDATA%)를 임시 폴더로 옮길 수 없습니다.";
    }
}
