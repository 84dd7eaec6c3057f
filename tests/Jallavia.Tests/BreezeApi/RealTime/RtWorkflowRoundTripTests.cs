/*
 * Checks that a workflow file loaded into RtWorkflow and saved again reloads with the same
 * analysis tree, settings and analyse entries. Each test writes XML into its own temporary folder,
 * loads it with `RtWorkflow(path, 16)`, saves it, reloads the saved file and compares the two. The
 * graph test compares `Dump` texts of both trees and also reads the saved XML directly.
 */
using System.Text;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Client.Core;
using Xunit;

namespace Jallavia.Tests.BreezeApi.RealTime;

/// <summary>
/// A workflow file read into RtWorkflow and saved back keeps its graph: node types, ids, aliases,
/// indices, enabled flags, parameters and nesting (segmentation steps under the default port).
/// </summary>
// Loading a workflow points the process-wide MasterCache at it, so tests that load workflows
// run one after the other.
[Collection("BreezeWorkflow")]
public class RtWorkflowRoundTripTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder, which `Dispose`
    /// deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("apib-wf-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The graph holds a nested, disabled segmentation `seg2`, an `index` attribute on `end`, and
    /// an unknown function whose child `lost` must vanish with it.
    /// </summary>
    private const string Workflow = """
        <breezeapi name="Nested" id="wf-nested-1" sourceversion="1.0.0">
          <graph type="evaluation">
            <function type="None">
              <function type="FramesSegmentation" id="seg1" alias="Blocks">
                <param name="frames">5</param>
                <param name="gap">1</param>
                <function type="Object" id="start" alias="Start"/>
                <function type="FramesSegmentation" id="seg2" enabled="false">
                  <param name="frames">2</param>
                  <function type="Object" id="end" index="1"/>
                </function>
              </function>
              <function type="NoSuchFunction" id="dropped"><function type="Object" id="lost"/></function>
            </function>
          </graph>
        </breezeapi>
        """;

    /// <summary>
    /// Gives one line per node, indented two spaces per depth: `name|alias|id|index|params`, for
    /// example `frames=5,gap=1` for seg1. Children follow in order, so equal dumps mean equal
    /// shape, order and fields.
    /// </summary>
    private static string Dump(GraphNode node, int depth = 0)
    {
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(node.Name).Append('|').Append(node.Alias).Append('|').Append(node.Id)
            .Append('|').Append(node.Index).Append('|')
            .AppendJoin(',', node.Params.Select(p => p.Name + "=" + p.Value)).AppendLine();
        foreach (var child in node.Nodes)
            sb.Append(Dump(child, depth + 1));
        return sb.ToString();
    }

    [Fact]
    public void SavedWorkflowKeepsItsGraph()
    {
        var path = Path.Combine(_folder, "in.xml");
        File.WriteAllText(path, Workflow);
        var workflow = new RtWorkflow(path, 16);

        // The cast throws unless the first kept child is a segmentation node.
        var seg1 = (SegmentationNode)workflow.AnalyseTree.Root.GetChild(0);
        // The unknown function is dropped with its subtree; steps sit under the segmentation's port.
        Assert.Equal(1, workflow.AnalyseTree.Root.ChildCount);
        var port = seg1.GetDefaultPort();
        Assert.NotNull(port);
        // Ids come back in file order, which shows that the steps were moved under the port.
        Assert.Equal(["start", "seg2"], port.ChildList.Select(n => ((global::Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNodeWithId)n).Id));
        var seg2 = (SegmentationNode)port.GetChild(1);
        Assert.False(seg2.Enabled);
        Assert.Equal(1, ((DescriptorTreeNode)seg2.GetDefaultPort().GetChild(0)).Index);

        // The dump is taken before saving, and `ToWorkflow` is used on both sides, so the same
        // conversion produces both texts.
        var before = Dump(workflow.ToWorkflow().AnalyseTree);
        // Nothing creates the `out` folder here, so `Save` is expected to create it.
        var saved = Path.Combine(_folder, "out", "saved.xml");
        // The histogram's minimum band count is a setting that the file keeps too.
        workflow.Histogram = workflow.Histogram with { MinNumberOfBands = 4 };
        workflow.Save(saved);
        var reloaded = new RtWorkflow(saved, 16);

        Assert.Equal(before, Dump(reloaded.ToWorkflow().AnalyseTree));
        Assert.Equal(4, reloaded.Histogram.MinNumberOfBands);
        // Without this check, two dumps that both lacked parameters would still compare equal.
        Assert.Contains("frames=5", before);
        // Ports are not written: the file holds only the functions.
        var doc = new XmlDocument();
        doc.Load(saved);
        Assert.Empty(doc.SelectNodes("//function[@type='DefaultSegmentationPort']")!.Cast<XmlNode>());
        // Five functions remain: None, seg1, start, seg2 and end. `dropped` and `lost` are gone,
        // and no port is written.
        Assert.Equal(5, doc.SelectNodes("//graph//function")!.Count);
    }

    [Fact]
    public void SavedWorkflowKeepsItsSettings()
    {
        var path = Path.Combine(_folder, "settings.xml");
        File.WriteAllText(path, """
            <breezeapi name="Settings" id="wf-settings-1" sourceversion="1.0.0">
              <settings>
                <maxSignalForReferences>2.5</maxSignalForReferences>
                <applyValueCorrection>false</applyValueCorrection>
                <readSampleAverageFromDisk>true</readSampleAverageFromDisk>
                <defaultUnit>cm</defaultUnit>
                <compressReferences>true</compressReferences>
              </settings>
              <graph type="evaluation"><function type="None"/></graph>
            </breezeapi>
            """);
        var saved = Path.Combine(_folder, "settings-saved.xml");
        new RtWorkflow(path, 16).Save(saved);
        var reloaded = new RtWorkflow(saved, 16);

        // One tuple compares all five settings. The file's `compressReferences` comes back as
        // `UseCompressedReferences`, and `2.5` as a float.
        Assert.Equal((2.5f, false, true, "cm", true), (reloaded.MaxSignalForReferences, reloaded.ApplyValueCorrection,
            reloaded.ReadSampleAverageFromDisk, reloaded.DefaultUnit, reloaded.UseCompressedReferences));
    }

    [Fact]
    public void SavedWorkflowKeepsItsAnalyseVersionAndConversion()
    {
        var path = Path.Combine(_folder, "analyse.xml");
        // String replacement adds `version` and `convertTo` right after the method attribute of
        // the shared PLS analyse.
        File.WriteAllText(path, $"""
            <breezeapi name="Analyse" id="wf-analyse-1" sourceversion="1.0.0">
              <graph type="evaluation"><function type="None"/></graph>
              {WorkflowFrames.PlsAnalyse.Replace("method=\"QuantificationPls\"", "method=\"QuantificationPls\" version=\"7\" convertTo=\"Reflectance\"")}
            </breezeapi>
            """);
        var saved = Path.Combine(_folder, "analyse-saved.xml");
        new RtWorkflow(path, 16).Save(saved);
        // `Assert.Single` fails unless exactly one analyse was reloaded, and returns that analyse.
        var analyse = Assert.Single(new RtWorkflow(saved, 16).AnalyseList);

        Assert.Equal("7", analyse.Version);
        Assert.Equal(RtWorkflow.ReferenceConvertTo.Reflectance, analyse.ConvertTo);
    }
}
