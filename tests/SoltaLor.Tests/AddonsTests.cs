using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;

namespace SoltaLor.Tests;

/// <summary>
/// The addons page through AddonsViewModel: a temp game folder, HTTP answered from TestData/Addons.
/// </summary>
public sealed class AddonsTests : IDisposable
{
    private static readonly string DataDirectory = Path.Combine(AppContext.BaseDirectory, "TestData", "Addons");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "soltalor-addons-" + Guid.NewGuid().ToString("N"));
    private readonly string _game;
    private readonly string _addons;
    private static bool _catalogueDown;
    private static readonly List<string> AddonDataUploads = new();
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AddonsTests()
    {
        _game = Path.Combine(_root, "game");
        _addons = Path.Combine(_game, "Interface", "Addons");
        Directory.CreateDirectory(_addons);
        File.WriteAllText(Path.Combine(_game, GameInstallArtifacts.ClientExeName), string.Empty);
        // The module history cache lives under LocalApplicationData.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        AddonsViewModel.TestOverrideGameDirectory = _game;
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(new TestDataHandler()));
    }

    public void Dispose()
    {
        AddonsViewModel.TestOverrideGameDirectory = null;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _catalogueDown = false;
        AddonDataUploads.Clear();
        Directory.Delete(_root, true);
    }

    [AvaloniaFact]
    public async Task Download_PutsTheModuleIntoInterfaceAddons()
    {
        using var vm = await LoadAsync();
        var addon = vm.ToDownloadAddons.Single(a => a.ModId == 101);

        await ((IAsyncRelayCommand)addon.DownloadCommand).ExecuteAsync(null);

        Assert.True(File.Exists(Path.Combine(_addons, "QuestHelper", "QuestHelper.lua")));
        Assert.Contains(addon, vm.InstalledAddons);
        Assert.DoesNotContain(addon, vm.ToDownloadAddons);
        Assert.Empty(Directory.GetDirectories(Path.Combine(_game, "Interface", "Addons_updates")));
    }

    [AvaloniaFact]
    public async Task Update_ReplacesAnOutdatedModule()
    {
        WriteInstalledModule("old.lua", version: "1");
        using var vm = await LoadAsync();
        var addon = vm.InstalledAddons.Single(a => a.ModId == 101);
        Assert.Equal(1, vm.RequiresUpdateCount);

        await addon.UpdateAddon();

        Assert.False(File.Exists(Path.Combine(_addons, "QuestHelper", "old.lua")));
        Assert.True(File.Exists(Path.Combine(_addons, "QuestHelper", "QuestHelper.lua")));
        Assert.Equal(addon.VersionInSecondsSinceEpoch.ToString(), File.ReadAllText(Path.Combine(_addons, "QuestHelper", "version.txt")));
        Assert.Equal(0, vm.RequiresUpdateCount);
    }

    [AvaloniaFact]
    public async Task Remove_DeletesTheModuleFolder()
    {
        WriteInstalledModule("old.lua", version: "1");
        using var vm = await LoadAsync();
        var addon = vm.InstalledAddons.Single(a => a.ModId == 101);

        await ((IAsyncRelayCommand)addon.RemoveCommand).ExecuteAsync(null);

        Assert.False(Directory.Exists(Path.Combine(_addons, "QuestHelper")));
        Assert.Contains(addon, vm.ToDownloadAddons);
    }

    [AvaloniaFact]
    public async Task Filters_NarrowTheDisplayedAddons()
    {
        using var vm = await LoadAsync();

        vm.SearchText = "bag";
        Assert.Equal(new[] { 102 }, vm.DisplayedToDownloadAddons.Select(a => a.ModId));

        vm.SearchText = string.Empty;
        vm.Categories.Single(c => c.Name == "Map").IsSelected = true;
        Assert.Equal(new[] { 101 }, vm.DisplayedToDownloadAddons.Select(a => a.ModId));

        vm.ClearAllFiltersCommand.Execute(null);
        vm.Authors.Single(a => a.Name == "Bob").IsSelected = true;
        Assert.Equal(new[] { 102 }, vm.DisplayedToDownloadAddons.Select(a => a.ModId));
        Assert.True(vm.HasActiveFilters);
    }

    [AvaloniaFact]
    public async Task CatalogueDown_ShowsTheErrorAndRetryLoadsItOnceBack()
    {
        _catalogueDown = true;
        using var vm = new AddonsViewModel();
        await vm.InitializeCatalogAsync(CancellationToken.None);
        Assert.True(vm.IsError);

        _catalogueDown = false;
        await ((IAsyncRelayCommand)vm.RetryCommand).ExecuteAsync(null);

        Assert.False(vm.IsError);
        Assert.Equal(2, vm.ToDownloadAddons.Count);
    }

    [AvaloniaFact]
    public async Task Recovery_RestoresTheBackedUpModule()
    {
        string operation = Path.Combine(_game, "Interface", "Addons_updates", "op1");
        Directory.CreateDirectory(Path.Combine(operation, "backup", "QuestHelper"));
        File.WriteAllText(Path.Combine(operation, "backup", "QuestHelper", "original.lua"), "-- original");
        File.WriteAllText(Path.Combine(operation, "transaction.json"),
            "{\"OperationId\":\"op1\",\"AddonName\":\"Quest Helper\",\"Phase\":\"OriginalBackedUp\"," +
            "\"InstalledModules\":[\"QuestHelper\"],\"BackedUpModules\":[\"QuestHelper\"]}");
        WriteInstalledModule("partial.lua", version: null);
        using var vm = new AddonsViewModel();

        var results = await vm.RecoverPendingTransactionsAsync();

        Assert.True(Assert.Single(results).Succeeded);
        Assert.True(File.Exists(Path.Combine(_addons, "QuestHelper", "original.lua")));
        Assert.False(File.Exists(Path.Combine(_addons, "QuestHelper", "partial.lua")));
        Assert.False(Directory.Exists(operation));
    }

    /// <summary>
    /// The addon data upload MainViewModel sends when a character is detected (UploadAddonData=1).
    /// </summary>
    [AvaloniaFact]
    public async Task CharacterDetected_SendsTheDownloadedAddonsWithTheCharacter()
    {
        WriteInstalledModule("old.lua", version: "1");
        using var vm = await LoadAsync();
        var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        typeof(MainViewModel).GetField("_addonsViewModel", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, vm);
        typeof(MainViewModel).GetField("_uploadAddonDataEnabled", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, true);

        await (Task)typeof(MainViewModel).GetMethod("SendAddonDataAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, ["Hero"])!;

        var sent = JObject.Parse(Assert.Single(AddonDataUploads));
        Assert.Equal("Hero", (string?)sent["CharacterName"]);
        Assert.False((bool)sent["AddonsDisabled"]!);
        Assert.Equal(101, (int)Assert.Single(sent["Data"]!)["ModId"]!);
    }

    private async Task<AddonsViewModel> LoadAsync()
    {
        var vm = new AddonsViewModel();
        await vm.InitializeCatalogAsync(CancellationToken.None);
        Assert.False(vm.IsError);
        return vm;
    }

    private void WriteInstalledModule(string fileName, string? version)
    {
        string module = Path.Combine(_addons, "QuestHelper");
        Directory.CreateDirectory(module);
        File.WriteAllText(Path.Combine(module, fileName), "--");
        if (version != null)
            File.WriteAllText(Path.Combine(module, "version.txt"), version);
    }

    /// <summary>
    /// Answers the catalogue, the per-mod file lists and the addon download from TestData/Addons.
    /// </summary>
    private sealed class TestDataHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = request.RequestUri!.AbsolutePath;
            if (path == "/get_ip.php")
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("203.0.113.5") });
            if (path == "/upload_addon_data.php")
            {
                AddonDataUploads.Add(request.Content!.ReadAsStringAsync(cancellationToken).Result);
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("OK") });
            }
            if (_catalogueDown)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            string? file = path switch
            {
                "/v1/mods/search" => "catalogue.json",
                _ when path.StartsWith("/files/5001/") => "QuestHelper-1.1.zip",
                _ => null
            };
            var response = path.EndsWith("/files") && path.StartsWith("/v1/mods/")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"data\":[]}") }
                : file == null
                    ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(Path.Combine(DataDirectory, file))) };
            return Task.FromResult(response);
        }
    }
}
