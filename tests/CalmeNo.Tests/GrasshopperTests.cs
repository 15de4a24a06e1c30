/*
 * Tests the Grasshopper side of the plug-in. GraphSpecParser turns JSON into a GraphSpec or a list
 * of errors. GraphBuilder.Populate places the spec's nodes in a GH_Document and wires its edges,
 * and WriteGhx saves that document. SolraNixGraphHost.InjectFromJson chains parsing, building and
 * opening into one status string. Each build test disposes its own GH_Document and starts from a
 * spec that the Spec helper has already proved valid.
 */
using System.Drawing;
using System.Text.Json;
using CalmeNo.Core.Execution;
using CalmeNo.Core.Models;
using CalmeNo.Grasshopper;
using CalmeNo.Grasshopper.Graph;
using Grasshopper.Kernel;

namespace CalmeNo.Tests;

public class GrasshopperTests
{
    /// <summary>
    /// Two nodes and one edge, shared with PluginTests: "r:0" to "c:R" picks the source port by
    /// index and the target port by name, giving the "2 nodes / 1 wires" status both classes
    /// expect.
    /// </summary>
    public const string CircleGraph =
        """{"nodes":[{"id":"r","type":"NumberSlider"},{"id":"c","type":"Circle"}],"edges":[{"from":"r:0","to":"c:R"}]}""";

    static GraphSpec Spec(string json)
    {
        var parse = GraphSpecParser.Parse(JsonDocument.Parse(json).RootElement);
        // ErrorSummary is the assertion message, so a failing test prints the parser's own
        // explanation.
        Assert.True(parse.Ok, parse.ErrorSummary);
        return parse.Spec!;
    }

    [Fact]
    public void AssemblyInfoCarriesTheMark()
    {
        var info = new SolraNixAssemblyInfo();
        Assert.Equal("SolraNix", info.Name);
        Assert.Equal(new Size(24, 24), info.Icon.Size);
    }

    /// <summary>
    /// Each row is JSON that must be rejected, paired with text the summary must contain: a
    /// non-object root, an empty node list, a node without a type, a repeated id, an edge end
    /// without a colon, and an edge to an undeclared node.
    /// </summary>
    [Theory]
    [InlineData("[]", "must be a JSON object")]
    [InlineData("""{"nodes":[]}""", "no nodes")]
    [InlineData("""{"nodes":[{"id":"a"}]}""", "needs an id and a type")]
    [InlineData("""{"nodes":[{"id":"a","type":"Pi"},{"id":"a","type":"Pi"}]}""", "'a' is repeated")]
    [InlineData("""{"nodes":[{"id":"a","type":"Pi"}],"edges":[{"from":"a","to":"a:0"}]}""", "'a' is not 'nodeId:port'")]
    [InlineData("""{"nodes":[{"id":"a","type":"Pi"}],"edges":[{"from":"a:0","to":"b:0"}]}""", "'b:0' names no node")]
    public void ParserNamesWhatIsWrong(string json, string error)
    {
        var parse = GraphSpecParser.Parse(JsonDocument.Parse(json).RootElement);
        Assert.False(parse.Ok);
        // A rejected parse leaves Spec null, so callers must check Ok before using it.
        Assert.Null(parse.Spec);
        Assert.Contains(error, parse.ErrorSummary);
    }

    [Fact]
    public void PopulatePlacesAndWiresByIndexAndByName()
    {
        using var doc = new GH_Document();
        // The slider's type is written in lower case, so type names are matched without regard to
        // case; the second edge names its source port and addresses its target by index 0.
        var spec = Spec("""
            {"nodes":[{"id":"r","type":"numberslider"},{"id":"c","type":"Circle"},{"id":"p","type":"XYPlane"}],
             "edges":[{"from":"r:0","to":"c:R"},{"from":"p:Plane","to":"c:0"}]}
            """);
        // The PointF is the first node's pivot: the slider lands exactly there and later nodes
        // further right.
        var result = GraphBuilder.Populate(doc, spec, new PointF(350, 40));

        Assert.True(result.Ok, result.Summary);
        Assert.Equal((3, 2), (result.NodesPlaced, result.WiresMade));
        // doc.Objects holds the nodes in spec order, which these casts rely on; a slider is a
        // parameter, not a component.
        var slider = (IGH_Param)doc.Objects[0];
        var circle = (IGH_Component)doc.Objects[1];
        var plane = (IGH_Component)doc.Objects[2];
        Assert.Equal(new PointF(350, 40), slider.Attributes!.Pivot);
        Assert.True(circle.Attributes!.Pivot.X > 350);
        // The edge to "c:R" lands on input 1, so the name lookup resolved R to that index; the
        // slider itself is the source because a standalone parameter is its own output.
        Assert.Same(slider, Assert.Single(circle.Params.Input[1].Sources));
        Assert.Same(plane.Params.Output[0], Assert.Single(circle.Params.Input[0].Sources));
    }

    [Fact]
    public void PopulateReportsUnknownTypesAndPorts()
    {
        using var doc = new GH_Document();
        // One unknown type plus three bad edges: a target name the circle lacks, an index past its
        // inputs, and an edge from the node that could not be placed.
        var spec = Spec("""
            {"nodes":[{"id":"r","type":"NumberSlider"},{"id":"c","type":"Circle"},{"id":"t","type":"Teapot"}],
             "edges":[{"from":"r:0","to":"c:Nope"},{"from":"r:0","to":"c:5"},{"from":"t:0","to":"c:R"}]}
            """);
        var result = GraphBuilder.Populate(doc, spec);

        Assert.False(result.Ok);
        // Populate carries on past errors: both known nodes are placed, no edge is wired, and the
        // summary gathers one message per fault.
        Assert.Equal((2, 0), (result.NodesPlaced, result.WiresMade));
        Assert.Contains("unknown type 'Teapot'", result.Summary);
        Assert.Contains("'c' has no input 'Nope'", result.Summary);
        Assert.Contains("'c' has no input '5'", result.Summary);
        Assert.Contains("node 't' was not placed", result.Summary);
    }

    [Fact]
    public void WriteGhxReportsAFileItCannotWrite()
    {
        using var doc = new GH_Document();
        GraphBuilder.Populate(doc, Spec(CircleGraph));
        var path = Path.Combine(Path.GetTempPath(), $"calmeno-{Guid.NewGuid():N}.ghx");
        Assert.True(GraphBuilder.WriteGhx(doc, path, out _));
        Assert.Contains("Circle", File.ReadAllText(path));

        // Nesting under an existing file path makes a folder that cannot exist, so the write
        // returns false with a message in the out string.
        Assert.False(GraphBuilder.WriteGhx(doc, Path.Combine(path, "no", "such.ghx"), out var error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void InjectFromJsonOpensTheGraphInGrasshopper()
    {
        // InjectFromJson needs the plug-ins loaded and an active document.
        TestSetup.LoadPlugIns();
        Assert.Equal("Graph: 2 nodes / 1 wires opened in Grasshopper.", SolraNixGraphHost.InjectFromJson(CircleGraph, null));

        // The folder of this path does not exist yet, so saving to the given path also creates it.
        var path = Path.Combine(Path.GetTempPath(), $"calmeno-{Guid.NewGuid():N}", "given.ghx");
        SolraNixGraphHost.InjectFromJson(CircleGraph, path);
        Assert.True(File.Exists(path));

        // The two prefixes separate a graph that fails parsing from one that parses but fails to
        // build.
        Assert.StartsWith("Graph: invalid definition — The graph has no nodes.", SolraNixGraphHost.InjectFromJson("{}", null));
        Assert.StartsWith("Graph build failed: Node 't': unknown type 'Teapot'.",
            SolraNixGraphHost.InjectFromJson("""{"nodes":[{"id":"t","type":"Teapot"}]}""", null));
    }
}
