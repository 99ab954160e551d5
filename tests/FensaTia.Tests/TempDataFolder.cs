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
