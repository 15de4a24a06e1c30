/*
 * Drives SolraNixComponent the way Grasshopper would, against the backend whose planner takes the
 * prompt's own text as the plan, so a prompt here is either a C# script or a gh-graph JSON object.
 * Solve builds a fresh document and component, fills inputs by position and solves. RunOff then
 * flips Run to false and solves again, which is when results finished in the background show up.
 * Status reads the single value on output 1.
 */
using System.Drawing;
using CalmeNo.Grasshopper;
using Grasshopper.Kernel;

namespace CalmeNo.Tests;

/// <summary>The Grasshopper component on a document, solved as Grasshopper does, against the stand-in backend.</summary>
public class ComponentTests
{
    /// <summary>Places a component at (100, 40), sets its inputs in order and solves.</summary>
    static (GH_Document gh, SolraNixComponent component) Solve(params object[] inputs)
    {
        var gh = new GH_Document();
        var component = new SolraNixComponent();
        component.CreateAttributes();
        // The graph test expects the first placed node at (350, 40): 250 to the right of this
        // pivot, at the same height.
        component.Attributes!.Pivot = new PointF(100, 40);
        gh.AddObject(component, false);
        // Inputs are filled by position, so a shorter argument list leaves the later inputs empty.
        for (var i = 0; i < inputs.Length; i++) component.Params.Input[i].Values.Add(inputs[i]);
        gh.NewSolution(false);
        return (gh, component);
    }

    /// <summary>Turns Run off and solves again: the component re-emits its cached output.</summary>
    static void RunOff(GH_Document gh, SolraNixComponent component)
    {
        component.Params.Input[2].Values[0] = false;
        // Passing true expires every object, so the component solves again with Run now false.
        gh.NewSolution(true);
    }

    /// <summary>
    /// Assert.Single fails unless the status output holds exactly one value.
    /// </summary>
    static object? Status(SolraNixComponent component) => Assert.Single(component.Params.Output[1].Values);

    [Fact]
    public async Task GeometryModeOutputsThePlansGeometry()
    {
        await Backend.LoggedIn();
        // The planner returns this prompt as the code, so the script itself decides what geometry
        // comes out.
        var (gh, component) = Solve("doc.Objects.AddPoint(new Point3d(1, 2, 3));", "", true);
        Assert.Equal("Done", Status(component));
        var point = Assert.IsType<Rhino.Geometry.Point>(Assert.Single(component.Params.Output[0].Values));
        // A point's bounding box is the point itself, so Min.Z is its Z of 3.
        Assert.Equal(3.0, point.GetBoundingBox(true).Min.Z);

        RunOff(gh, component);
        Assert.Equal("Done", Status(component));
        // Assert.Same checks that the cached instance is re-emitted, not a copy.
        Assert.Same(point, Assert.Single(component.Params.Output[0].Values));
    }

    [Fact]
    public async Task ComponentErrorsAreItsStatus()
    {
        (await Backend.LoggedIn()).Logout();
        // With Run false the status is Idle even while logged out, so no backend call is needed
        // for it.
        Assert.Equal("Idle", Status(Solve("x", "", false).component));
        Assert.StartsWith("Error: not logged in.", (string)Status(Solve("x", "", true).component)!);

        await Backend.LoggedIn();
        Assert.Equal("Error: prompt is empty.", Status(Solve(" ", "", true).component));
        // The fourth input turns on graph mode, and text that is not a JSON object makes the
        // planner fail the job. The component prefixes the job's error with "Job failed: ".
        Assert.Equal("Job failed: Graph mode needs a gh-graph/1 JSON object as the prompt.",
            Status(Solve("a ring", "", true, true).component));
    }

    [Fact]
    public async Task GraphModePlacesTheGraphRightOfTheComponent()
    {
        await Backend.LoggedIn();
        var ghx = Path.Combine(Path.GetTempPath(), $"calmeno-{Guid.NewGuid():N}.ghx");
        var (gh, component) = Solve(GrasshopperTests.CircleGraph, "", true, true, ghx);
        Assert.Equal("Graph: generating…", Status(component));
        // Three objects: the component plus the two nodes that the later status counts.
        Assert.Equal(3, gh.Objects.Count);
        Assert.Equal(new PointF(350, 40), gh.Objects[1].Attributes!.Pivot);
        Assert.True(File.Exists(ghx));
        RunOff(gh, component);
        Assert.Equal($"Graph: 2 nodes, 1 wires · saved {Path.GetFileName(ghx)}", Status(component));

        (gh, component) = Solve("""{"nodes":[{"id":"t","type":"Teapot"}]}""", "", true, true);
        // A node of unknown type leaves only the component on the document. The build error
        // appears in the status only after the next solve.
        Assert.Single(gh.Objects);
        RunOff(gh, component);
        Assert.Equal("Graph build failed: Node 't': unknown type 'Teapot'.", Status(component));
    }
}
