using System.Text.Json;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Xunit;

namespace Jallavia.Tests.BreezeApi.RealTime;

/// <summary>
/// Model families through a workflow file: a small model in the file's analyse block, loaded
/// through BreezeApi and run on synthetic frames whose results are worked out by hand.
/// </summary>
[Collection("BreezeWorkflow")]
public class ModelFamilyTests : IDisposable
{
    private const int Width = 16;
    private const int Bands = 4;

    private readonly string _folder = Directory.CreateTempSubdirectory("apim-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static ShortFrame Frame(long frameNumber, Func<int, int, short> valueOfBandAndPixel) =>
        WorkflowFrames.Frame(Bands, Width, frameNumber, valueOfBandAndPixel);

    /// <summary>
    /// Loads the workflow, sets both references, predicts one frame per line from spectrumAt(line,
    /// pixel) (reflectance per band) and returns each object's descriptors.
    /// </summary>
    private List<float[]> Predict(string workflow, int lines, Func<int, int, double[]> spectrumAt,
        Action<WorkflowEvaluation, Sample> inspect = null)
    {
        var path = Path.Combine(_folder, "workflow.xml");
        File.WriteAllText(path, workflow);
        var (api, json, errors) = WorkflowFrames.Load(path, Bands, Width, inspect: inspect);
        WorkflowFrames.SetReferences(api, _folder, Bands, Width);
        for (var n = 0; n < lines; n++)
        {
            var line = n;
            api.PredictFrame(Frame(n, (b, p) => WorkflowFrames.Value(spectrumAt(line, p)[b])));
        }
        api.StopAndWaitUntilFinished();

        Assert.Empty(errors);
        return json.Select(j => JsonDocument.Parse(j).RootElement.GetProperty("Descriptors").EnumerateArray().Select(e => e.GetSingle()).ToArray()).ToList();
    }

    /// <summary>
    /// A workflow converting to reflectance: an IntensitySegmentation on the expression (min area 4) with the steps
    /// given under it, and the analyses.
    /// </summary>
    private static string Intensity(string expression, string steps, string analyses = "") => $"""
        <breezeapi name="Intensity" id="wf-int-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation"><function type="None">
            <function type="IntensitySegmentation" id="seg1"><param name="expression">{expression}</param><param name="minarea">4</param>
              {steps}
            </function>
          </function></graph>
          {analyses}
        </breezeapi>
        """;

    // Two orthonormal loadings p1 = (1, 1, 1, 1) / 2 and p2 = (1, 1, -1, -1) / 2 around the mean
    // 0.2. DmodX = sqrt(|residual|^2 / (K - A)) / S0[A - 1] = sqrt(|r|^2 / 2) / 0.05 must stay at
    // or below dcrit 1; Hotelling T2 = t1^2 / 0.04 + t2^2 / 0.01 at or below 10.
    private const string PcaWorkflow = """
        <breezeapi name="Pca" id="wf-pca-1" sourceversion="1.0.0">
          <settings><referenceConvertTo maxSaturatedBand="0">Reflectance</referenceConvertTo></settings>
          <graph type="evaluation">
            <function type="None">
              <function type="ModelSegmentation" id="seg1">
                <param name="analyse">pca1</param>
                <param name="minarea">4</param>
                <function type="Spatial" id="area"><param name="siunit">false</param></function>
              </function>
            </function>
          </graph>
          <analyse id="pca1" name="Pca" method="SamplePca">
            <variables><qualitative name="Pca" id="inmodel"><class name="Outside" color="#000000"/><class name="Inside" color="#00ff00"/></qualitative></variables>
            <models variables="4" variableIndex="0,1,2,3">
              <model name="Pca">
                <module name="Center" type="forward"><parameter name="vector" type="vector">0.2,0.2,0.2,0.2</parameter></module>
                <module name="DmodX" type="model">
                  <parameter name="P" type="matrix">[4,2]0.5,0.5,0.5,0.5,0.5,-0.5,0.5,-0.5</parameter>
                  <parameter name="S0" type="matrix">[1,2]0.1,0.05</parameter>
                </module>
                <module name="Dcrit" type="model"><parameter name="dcrit" type="value">1</parameter></module>
                <module name="Tpred" type="model">
                  <parameter name="P" type="matrix">[4,2]0.5,0.5,0.5,0.5,0.5,-0.5,0.5,-0.5</parameter>
                  <parameter name="components" type="value">2</parameter>
                </module>
                <module name="Hotelling" type="model">
                  <parameter name="r2x" type="matrix">[1,2]0.04,0.01</parameter>
                  <parameter name="hotellingt2" type="value">10</parameter>
                </module>
              </model>
            </models>
          </analyse>
        </breezeapi>
        """;

    /// <summary>
    /// PCA family: ModelSegmentation keeps the pixels that the PCA model accepts (DmodX within
    /// Dcrit and Hotelling T2 within its limit), so only the objects near the model plane with
    /// small scores are found.
    /// </summary>
    [Fact]
    public void PcaModelSegmentationFindsTheObjectsInsideTheModel()
    {
        double[] background = [0.9, 0.9, 0.9, 0.9];    // t1 = 1.4: T2 = 49
        double[] nearPlane = [0.545, 0.455, 0.3, 0.3];  // t = (0.4, 0.2), T2 = 8; DmodX 0.9
        double[] offPlane = [0.555, 0.445, 0.3, 0.3];   // DmodX 1.1
        double[] largeScore = [0.525, 0.525, 0.275, 0.275]; // t = (0.4, 0.25): T2 = 10.25
        double[] inside = [0.515, 0.515, 0.285, 0.285]; // t = (0.4, 0.23): T2 = 9.29
        var objects = Predict(PcaWorkflow, 10, (line, p) =>
            line is >= 1 and <= 4 && p is >= 1 and <= 2 ? nearPlane
            : line is >= 1 and <= 4 && p is >= 5 and <= 6 ? offPlane
            : line is >= 1 and <= 4 && p is >= 9 and <= 10 ? largeScore
            : line is >= 5 and <= 8 && p is >= 12 and <= 14 ? inside
            : background);

        Assert.Equal([8f, 12f], objects.Select(d => d[0]));
    }

    private static string SimcaClassModel(string name, string mean) => $"""
        <model name="{name}">
          <module name="Center" type="forward"><parameter name="vector" type="vector">{mean}</parameter></module>
          <module name="DmodX" type="model">
            <parameter name="P" type="matrix">[4,1]0.5,0.5,0.5,0.5</parameter>
            <parameter name="S0" type="matrix">[1,1]0.1</parameter>
          </module>
          <module name="Dcrit" type="model"><parameter name="dcrit" type="value">1</parameter></module>
        </model>
        """;

    // One single-component model per class (loading (1, 1, 1, 1) / 2 around the class mean):
    // DmodX = sqrt(|residual|^2 / 3) / 0.1, and a class accepts a spectrum at or below dcrit 1.
    private static readonly string SimcaWorkflow = Intensity("B1 + B3 &gt; 0.5", """
        <function type="PlsClassification" id="kind"><param name="analyse">simca1</param><param name="pixel">false</param></function>
        """, $"""
        <analyse id="simca1" name="Kind" method="SimcaClassification">
          <variables>
            <qualitative name="Kind" id="kind">
              <class name="-" color="#000000" noclass=""/><class name="A" color="#ff0000"/><class name="B" color="#0000ff"/>
            </qualitative>
          </variables>
          <models variables="4" variableIndex="0,1,2,3">
            {SimcaClassModel("A", "0.6,0.6,0.2,0.2")}
            {SimcaClassModel("B", "0.2,0.2,0.6,0.6")}
          </models>
        </analyse>
        """);

    /// <summary>
    /// SIMCA family: each object's average spectrum goes to the class whose model accepts it with
    /// the smallest distance, and to no class (0) when no model accepts it.
    /// </summary>
    [Fact]
    public void SimcaClassifiesObjectsByTheirClassModel()
    {
        double[] background = [0.1, 0.1, 0.1, 0.1];
        double[] nearA = [0.65, 0.55, 0.2, 0.2]; // to A: DmodX 0.41; to B: 4.6
        double[] nearB = [0.2, 0.2, 0.7, 0.5];   // to B: DmodX 0.82; to A: 4.7
        double[] neither = [0.4, 0.4, 0.4, 0.4]; // DmodX 2.3 to both
        var objects = Predict(SimcaWorkflow, 8, (line, p) =>
            line is >= 1 and <= 3 && p is >= 1 and <= 3 ? nearA
            : line is >= 2 and <= 4 && p is >= 6 and <= 8 ? nearB
            : line is >= 3 and <= 5 && p is >= 11 and <= 13 ? neither
            : background);

        Assert.Equal([1f, 2f, 0f], objects.Select(d => d[0]));
    }

    private static readonly string ExpressionWorkflow = Intensity("B1 &gt; 0.5", """
        <function type="Spatial" id="area" alias="Size"><param name="siunit">false</param></function>
        <function type="Function" id="poly"><param name="expression">2 * (B1 + B2) - B3 / B4 ^ 2 + Size / 4 - AREA</param></function>
        """);

    /// <summary>
    /// Expression family: a Function descriptor's polynomial over the object's average bands, a
    /// sibling descriptor by its alias and a spatial measure by name, with the usual precedence.
    /// </summary>
    [Fact]
    public void FunctionExpressionCombinesBandsSiblingsAndSpatialMeasures()
    {
        double[] spectrum = [0.8, 0.4, 0.2, 0.5];
        double[] background = [0.1, 0.1, 0.1, 0.1];
        var objects = Predict(ExpressionWorkflow, 8, (line, p) => line is >= 2 and <= 5 && p is >= 3 and <= 5 ? spectrum : background);

        // 2 * 1.2 - 0.2 / 0.25 + 12 / 4 - 12
        var descriptors = Assert.Single(objects);
        Assert.Equal(12f, descriptors[0]);
        Assert.Equal(-7.4f, descriptors[1], 3);
    }

    private static readonly string ClusterWorkflow = Intensity("B1 &gt; 0.5", """
        <function type="ClusterClassification" id="clusters"><param name="analyse">clu1</param><param name="cluster">2</param></function>
        """, $"""
        <analyse id="clu1" name="Clusters" method="ClassificationCluster">
          <variables><qualitative name="Cluster" id="cluster"><class name="C1" color="#ff0000"/><class name="C2" color="#0000ff"/></qualitative></variables>
          <models variables="4" variableIndex="0,1,2,3"><model name="Cluster"/></models>
        </analyse>
        """);

    /// <summary>
    /// Cluster descriptor: k-means over the object's pixel spectra writes each pixel's cluster into
    /// the analyse's result frame, so the two halves of an object with two spectra get one cluster
    /// each.
    /// </summary>
    [Fact]
    public void ClusterClassificationSplitsAnObjectIntoItsTwoSpectra()
    {
        double[] left = [0.8, 0.3, 0.2, 0.1];
        double[] right = [0.8, 0.1, 0.5, 0.6];
        double[] background = [0.1, 0.1, 0.1, 0.1];
        var clusters = new Dictionary<bool, HashSet<float>> { [true] = [], [false] = [] };
        var objects = Predict(ClusterWorkflow, 8,
            (line, p) => line is < 2 or > 5 || p is < 2 or > 7 ? background : p <= 4 ? left : right,
            (evaluation, sample) => sample.SpatialObject.ForEveryPixel((x, y) =>
                clusters[x <= 4].Add(evaluation.FrameAndRefs.Frames[y].ModelFrame("clu1")[0, x])));

        Assert.Single(objects);
        var leftCluster = Assert.Single(clusters[true]);
        var rightCluster = Assert.Single(clusters[false]);
        Assert.NotEqual(leftCluster, rightCluster);
    }

    private static readonly string PixelExpressionWorkflow = Intensity("B1 &gt; 0.5", """
        <function type="Function" id="expr"><param name="expression">B1 * B2 + 1</param><param name="type">Pixels</param><param name="analyse">expr1</param></function>
        """, $"""
        <analyse id="expr1" name="Product" method="QuantificationExpression">
          <variables><quantitative name="Product" id="product"/></variables>
          <models variables="4" variableIndex="0,1,2,3"><model name="Expression"/></models>
        </analyse>
        """);

    /// <summary>
    /// Expression model: with an analyse and type Pixels the Function expression also runs per
    /// pixel inside the sample into the analyse's result frame, while the object value comes from
    /// the average spectrum.
    /// </summary>
    [Fact]
    public void ExpressionModelEvaluatesEachPixelInsideTheSample()
    {
        double[] left = [0.8, 0.4, 0.2, 0.1];  // 1.32
        double[] right = [0.6, 0.1, 0.2, 0.1]; // 1.06
        double[] background = [0.1, 0.1, 0.1, 0.1];
        var pixels = new Dictionary<bool, HashSet<float>> { [true] = [], [false] = [] };
        var objects = Predict(PixelExpressionWorkflow, 8,
            (line, p) => line is < 2 or > 5 || p is < 2 or > 7 ? background : p <= 4 ? left : right,
            (evaluation, sample) => sample.SpatialObject.ForEveryPixel((x, y) =>
                pixels[x <= 4].Add(MathF.Round(evaluation.FrameAndRefs.Frames[y].ModelFrame("expr1")[0, x], 3))));

        Assert.Equal(1.175f, Assert.Single(objects)[0], 3); // 0.7 * 0.25 + 1 on the average
        Assert.Equal([1.32f], pixels[true]);
        Assert.Equal([1.06f], pixels[false]);
    }

    /// <summary>
    /// ModelExpressionSegmentation: the pixels of a model class with a bright B4. The model (Inside: in the plane
    /// (1, 1) around 0.2) reads bands 1 and 2, so the predictor keeps bands 1, 2 and 4.
    /// </summary>
    [Fact]
    public void ModelExpressionSegmentationReadsItsBandOfTheFramesTheOptimizerCut()
    {
        var workflow = PcaWorkflow.Replace("""<function type="ModelSegmentation" id="seg1">""",
                """<function type="ModelExpressionSegmentation" id="seg1"><param name="expression">class = Inside and B4 &gt; 0.5</param>""");
        workflow = workflow[..workflow.IndexOf("<models")] + """
            <models variables="4" variableIndex="0,1"><model name="Pca">
              <module name="Center" type="forward"><parameter name="vector" type="vector">0.2,0.2</parameter></module>
              <module name="DmodX" type="model"><parameter name="P" type="matrix">[2,1]0.70710678,0.70710678</parameter><parameter name="S0" type="matrix">[1,1]0.1</parameter></module>
              <module name="Dcrit" type="model"><parameter name="dcrit" type="value">1</parameter></module>
            </model></models></analyse></breezeapi>
            """;
        var objects = Predict(workflow, 10, (line, p) =>
            line is < 1 or > 4 || p is 0 or > 7 ? [0.9, 0.1, 0.9, 0.9] // outside the model
            : p <= 2 ? [0.3, 0.3, 0.1, 0.9] : [0.3, 0.3, 0.9, 0.1]);

        Assert.Equal([8f], objects.Select(d => d[0]));
    }
}
