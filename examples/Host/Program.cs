// Example host: does Rhino's and Grasshopper's part and no more. It loads the Grasshopper stand-in
// and the SolraNix plug-in as Rhino does, opens a document, runs `SolraNix`, drives the panel's view
// model (made as the panel makes it: no Eto platform draws the panel here), then places a SolraNix
// component on a Grasshopper document and solves it.
//   Host USER PASSWORD PROMPT [--graph] [--ghx FILE]
using System.Drawing;
using CalmeNo.Grasshopper;
using CalmeNo.Plugin.UI;
using CalmeNo.Plugin.UI.ViewModels;
using Grasshopper.Kernel;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

var positional = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || args[i - 1] != "--ghx")).ToList();
if (positional.Count < 3)
{
    Console.Error.WriteLine("usage: Host USER PASSWORD PROMPT [--graph] [--ghx FILE]");
    return 2;
}
var graph = args.Contains("--graph");
var ghx = Array.IndexOf(args, "--ghx") is var g and >= 0 && g + 1 < args.Length ? args[g + 1] : "";

PlugIn.LoadPlugIn(typeof(Grasshopper.Plugin.GrasshopperPlugIn).Assembly, shipsWithRhino: true);
PlugIn.LoadPlugIn(typeof(SolraNixPlugin).Assembly);
var doc = RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
RhinoApp.RunScript("SolraNix", true);
Console.WriteLine($"SolraNix panel open: {Panels.IsPanelVisible(SolraNixPanel.PanelId)}");

// The panel lives on Rhino's UI thread.
var loggedIn = false;
RhinoApp.RunOnUiThread(async () =>
{
    var plugin = SolraNixPlugin.Instance;
    var vm = new MainViewModel(plugin.State, plugin.Http, plugin.Executor)
    {
        Username = positional[0],
        Password = positional[1],
    };
    await vm.LoginAsync();
    Console.WriteLine($"Panel: {vm.StatusText}");
    loggedIn = vm.StatusText.StartsWith("Logged in");
    if (!loggedIn) return;

    vm.Prompt = positional[2];
    vm.OutputMode = graph ? SolraNixOutputMode.Graph : SolraNixOutputMode.Geometry;
    await vm.RunPromptAsync();
    Console.WriteLine($"Panel: {vm.StatusText}");
    foreach (var obj in doc.Objects)
    {
        var box = obj.Geometry.GetBoundingBox(true);
        Console.WriteLine($"Document: {obj.ObjectType} {box.Min} to {box.Max}");
    }
});
if (!loggedIn) return 1;

using var gh = new GH_Document();
var component = new SolraNixComponent();
component.CreateAttributes();
component.Attributes!.Pivot = new PointF(100, 40);
gh.AddObject(component, false);
object[] inputs = { positional[2], "", true, graph, ghx };
for (var i = 0; i < inputs.Length; i++)
    component.Params.Input[i].Values.Add(inputs[i]);
gh.NewSolution(false);
Console.WriteLine($"Component: {component.Params.Output[1].Values.FirstOrDefault()} " +
                  $"({component.Params.Output[0].Values.Count} geometry, {gh.Objects.Count} objects on the canvas)");
foreach (var geometry in component.Params.Output[0].Values.OfType<Rhino.Geometry.GeometryBase>())
    Console.WriteLine($"Component geometry: {geometry.GetType().Name} at {geometry.GetBoundingBox(true).Min}");

component.Params.Input[2].Values[0] = false;
gh.NewSolution(true);
Console.WriteLine($"Component, Run off: {component.Params.Output[1].Values.FirstOrDefault()}");
return 0;
