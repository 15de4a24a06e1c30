using System.Runtime.CompilerServices;
using System.Text.Json;
using CalmeNo.Core.Models;
using CalmeNo.Plugin.UI;
using CalmeNo.Plugin.UI.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.PlugIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeNo.Tests;

static class TestSetup
{
    /// <summary>PluginState and PrismLog write under the XDG folders; point them at a temp folder
    /// before either is first used, so no test touches the user's own files.</summary>
    [ModuleInitializer]
    internal static void KeepOutOfUserFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), $"calmeno-tests-{Environment.ProcessId}");
        foreach (var (variable, folder) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(root, folder)).FullName);
    }

    /// <summary>Loads Grasshopper and SolraNix as the host does and opens a fresh active document.</summary>
    public static SolraNixPlugin LoadPlugIns()
    {
        PlugIn.LoadPlugIn(typeof(global::Grasshopper.Plugin.GrasshopperPlugIn).Assembly, shipsWithRhino: true);
        PlugIn.LoadPlugIn(typeof(SolraNixPlugin).Assembly);
        RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
        return SolraNixPlugin.Instance;
    }

    /// <summary>The view model as the panel creates it.</summary>
    public static MainViewModel NewViewModel()
    {
        var plugin = LoadPlugIns();
        return new MainViewModel(plugin.State, plugin.Http, plugin.Executor);
    }

    public static PlanCall Call(string tool, object parameters)
        => new() { Tool = tool, Params = JsonSerializer.SerializeToElement(parameters) };
}

/// <summary>The stand-in backend, started once on a free loopback port; HttpAdapter reaches it
/// through SOLRANIX_BACKEND_URL.</summary>
static class Backend
{
    static readonly Lazy<WebApplication> App = new(() =>
    {
        var app = SolraNixBackend.Build(new[] { "--urls", "http://127.0.0.1:0", "--user", "alice:secret" });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    });

    public static BackendStore Store => App.Value.Services.GetRequiredService<BackendStore>();

    public static void Use() => Environment.SetEnvironmentVariable("SOLRANIX_BACKEND_URL", App.Value.Urls.First());

    /// <summary>A logged-in view model against the stand-in backend.</summary>
    public static async Task<MainViewModel> LoggedIn()
    {
        Use();
        var vm = TestSetup.NewViewModel();
        vm.Username = "alice";
        vm.Password = "secret";
        await vm.LoginAsync();
        return vm;
    }

    /// <summary>The requests of the jobs submitted while action ran, oldest first.</summary>
    public static async Task<List<JsonElement>> Submitted(Func<Task> action)
    {
        var before = Store.Jobs.Keys.ToHashSet();
        await action();
        return Store.Jobs.Values.Where(j => !before.Contains(j.Id)).OrderBy(j => j.Created).Select(j => j.Request).ToList();
    }

    /// <summary>Plays the planner's part for the next job: answers it with that result.</summary>
    public static async Task Answer(Func<Task> action, object result)
    {
        var before = Store.Jobs.Keys.ToHashSet();
        var run = action();
        PlanJob? job;
        while ((job = Store.Jobs.Values.FirstOrDefault(j => !before.Contains(j.Id))) is null) await Task.Delay(20);
        lock (job) (job.Status, job.Result) = (2, result);
        await run;
    }
}
