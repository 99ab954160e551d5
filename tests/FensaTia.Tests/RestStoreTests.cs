/*
 * Checks that RestStore writes saved requests to rest-requests.json and reads them back, and how
 * it handles a file it cannot parse. Both tests are skipped on Windows, where the data folder
 * cannot be moved to a temporary one.
 */
using FensaTia.Models;
using FensaTia.Services;

namespace FensaTia.Tests;

public class RestStoreTests
{
    private static readonly string FilePath = Path.Combine(AppSettings.DataFolder, "rest-requests.json");

    public RestStoreTests()
    {
        // Guards the user's own data: the store may only ever write under the test folder.
        Assert.StartsWith(TempDataFolder.Root, AppSettings.DataFolder);
        // xUnit builds a new instance for each test, so every test starts with an empty data
        // folder. A folder that does not exist yet simply has nothing to delete.
        foreach (var file in Directory.Exists(AppSettings.DataFolder) ? Directory.GetFiles(AppSettings.DataFolder) : [])
            File.Delete(file);
    }

    [DataFolderFact]
    public void SavedRequestsLoadBackWithTheirRows()
    {
        SavedRequest[] saved =
        [
            new()
            {
                Name = "api/users", Method = "POST", Url = "https://api/users", Body = "{}",
                Headers = [new KeyValueRow { Key = "Accept", Value = "application/json", Enabled = false }],
                Params = [new KeyValueRow { Key = "page", Value = "2" }],
            },
        ];

        Assert.True(RestStore.Save(saved));
        var loaded = RestStore.Load(out var problem);

        Assert.Null(problem);
        var request = Assert.Single(loaded);
        Assert.Equal(("api/users", "POST", "https://api/users", "{}"), (request.Name, request.Method, request.Url, request.Body));
        var header = Assert.Single(request.Headers);
        Assert.Equal(("Accept", "application/json", false), (header.Key, header.Value, header.Enabled));
        // The params row never set Enabled, so it keeps its default of true, while the header's
        // false survives the round trip.
        Assert.Equal(("page", "2", true), (request.Params[0].Key, request.Params[0].Value, request.Params[0].Enabled));
    }

    [DataFolderFact]
    public void BrokenFileIsMovedAsideAndSavingStillWorks()
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllText(FilePath, "[{ broken");

        var loaded = RestStore.Load(out var problem);

        Assert.Empty(loaded);
        Assert.NotNull(problem);
        // The unreadable file is renamed rather than deleted. A rest-requests.json.broken-* file
        // keeps its text, the message names that file, and saving still succeeds afterwards.
        Assert.False(File.Exists(FilePath));
        var moved = Assert.Single(Directory.GetFiles(AppSettings.DataFolder, "rest-requests.json.broken-*"));
        Assert.Equal("[{ broken", File.ReadAllText(moved));
        Assert.Contains(Path.GetFileName(moved), problem);
        Assert.True(RestStore.Save([]));
    }
}
