/*
 * Checks that measurement data survives a save and reload, plus two helpers used around
 * measurements. Each workflow test writes a workflow XML into a new temporary folder and loads it
 * as an RtWorkflow, whose factors and settings the measurement code then reads. A Measurement
 * built against that workflow is saved and reopened, and the reloaded metadata, sample values or
 * depth logs are compared with what was set. The last test round-trips a float array through
 * XmlPropertiesHelper's string form without any workflow.
 */
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

// Loading a workflow points the process-wide MasterCache at it.
[Collection("BreezeWorkflow")]
public class MeasurementTests
{
    [Fact]
    public void SavedMeasurement_ReadsBackItsMetadataAndTheSamplesVariableValues()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var workflowFile = Path.Combine(folder, "workflow.xml");
        // The two variables' ids are the uids looked up below, and the quantitative one's low and
        // high become the factor's Min and Max.
        File.WriteAllText(workflowFile, """
            <breezeapi name="W" id="w1" sourceversion="1.0.0">
              <variables>
                <quantitative name="Moisture" id="0000abcd" unit="%"><low>0</low><high>100</high></quantitative>
                <qualitative name="Grade" id="0000abce"><class name="Good" id="00000011"/><class name="Bad" id="00000012"/></qualitative>
              </variables>
              <graph type="evaluation"><function type="None"/></graph>
            </breezeapi>
            """);
        var workflow = new RtWorkflow(workflowFile, 16);
        var moisture = workflow.FactorHolder.GetFactorByUid("0000abcd");
        // The cast gives access to GetClass, which maps between class names, stored indices and
        // samples.
        var grade = (CategoryFactor)workflow.FactorHolder.GetFactorByUid("0000abce");
        Assert.Equal((0f, 100f), (moisture.Min, moisture.Max));

        var measurementFolder = Path.Combine(folder, "m1");
        var measurement = new Measurement(workflow, measurementFolder);
        var sample = new Sample("seg");
        sample.SampleValues.SetValue(moisture, 12.5f);
        // A qualitative value is stored as the class's ValueIdx, not its name, and GetClass turns
        // the reloaded index back into "Bad".
        sample.SampleValues.SetValue(grade, grade.GetClass("Bad").ValueIdx);
        measurement.RootSample.AddChild(sample);
        measurement.MetaDataProperties.Add("Frames", 7);
        measurement.Save();

        // Here the folder comes first, then the workflow: this is the form that reads the saved
        // folder back, while the workflow-first form built the measurement that was saved.
        var loaded = new Measurement(measurementFolder, workflow);
        Assert.Equal(7, loaded.MetaDataProperties.GetNumberInt("Frames"));
        var loadedSample = loaded.RootSample.GetChild(0);
        Assert.Equal(12.5f, loadedSample.SampleValues.GetValue(moisture));
        Assert.Equal("Bad", grade.GetClass(loadedSample).Name);
        // With 3 as the argument, 12.5 comes back as "12.5", without padding zeros.
        Assert.Equal("12.5", moisture.GetStringValue(loadedSample, 3));
    }

    /// <summary>
    /// The deepest end of the depth logs in a group's measurements, read with the workflow that gives their unit.
    /// </summary>
    [Fact]
    public void MaxEndDepth_AddsTheAreaLengthsOfTheGroupsDepthLogs()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var workflowFile = Path.Combine(folder, "workflow.xml");
        File.WriteAllText(workflowFile, """
            <breezeapi name="W" id="w1" sourceversion="1.0.0">
              <settings><defaultUnit>cm</defaultUnit></settings>
              <graph type="evaluation"><function type="None"/></graph>
            </breezeapi>
            """);
        var workflow = new RtWorkflow(workflowFile, 16);
        var groupFolder = Path.Combine(folder, "group");
        var line = new CoreReg.CoreLine(10);
        // Area lengths are end minus start: the core area gives 30 - 0 = 30 and the loss area 45 -
        // 40 = 5, so the expected sum is 35, and the gap from 30 to 40 adds nothing.
        line.Areas.AddRange([new CoreReg.CoreArea(CoreReg.DepthMode.Core, line, 0, 30), new CoreReg.CoreArea(CoreReg.DepthMode.Loss, line, 40, 45)]);
        var coreReg = new CoreReg();
        coreReg.Lines.Add(line);
        new Measurement(workflow, Path.Combine(groupFolder, "m1")) { CoreReg = coreReg }.Save();
        // The group file sits beside the m1 folder, and the expected 35 relies on the Group built
        // from it including the measurement saved there.
        File.WriteAllText(Path.Combine(groupFolder, "group.xml"), """<group id="g1"/>""");

        Assert.Equal(35, CoreReg.GetMaxEndDepth([new Group(Path.Combine(groupFolder, "group.xml"), groupFolder, "group")], workflow));
    }

    /// <summary>
    /// A sample's average profile is stored as an array string; a large value is written with an
    /// exponent such as "1E+20" and reads back unchanged, as does the value after it.
    /// </summary>
    [Fact]
    public void AverageProfileArrayString_ReadsBackLargeValues()
    {
        var text = XmlPropertiesHelper.CreateArrayString(new[] { new[] { 1e20f, 2f } });

        var parsed = XmlPropertiesHelper.ParseFloatArray(text)!;

        // The tolerance of 1e14 is a millionth of the value, leaving room for float rounding near
        // 1e20.
        Assert.Equal(1e20f, parsed[0][0], 1e14f);
        // The second entry is checked exactly, showing that the exponent's sign and digits do not
        // spill into the value after it.
        Assert.Equal(2f, parsed[0][1]);
    }
}
