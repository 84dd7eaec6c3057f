using Jallavia.Breeze.Api.Settings;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

public class SettingsMigrateTests
{
    [Fact]
    public void MeasurementXml_BecomesASampleTreeInMeasurementDat()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var xml = Path.Combine(folder, "measurement.xml");
        File.WriteAllText(xml, """
            <measurement>
              <samples>
                <sample segmentation="1A">
                  <identifiers><identifier name="Barcode">X1</identifier></identifiers>
                  <settings><path>[2,2]3,4,5,6</path><average>[2]1.5,2</average></settings>
                  <variables>
                    <qualitative name="Grade" id="10"><class id="2">Good</class></qualitative>
                    <quantitative name="Moisture" id="11" unit="%">12.5</quantitative>
                  </variables>
                  <descriptors><group><value id="3">0.25</value></group></descriptors>
                  <samples><sample segmentation="2"></sample></samples>
                </sample>
              </samples>
            </measurement>
            """);

        // True means measurement.dat was written.
        Assert.True(SettingsMigrate.MigrateXmlToProto(xml));

        var root = Sample.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(folder, "measurement.dat")));
        var sample = Assert.Single(root.Samples);
        // The segmentation is read as hexadecimal: "1A" gives 0x1A = 26.
        Assert.Equal(0x1A, sample.Segmentation);
        Assert.Equal(("Barcode", "X1"), (sample.Identifiers[0].Name, sample.Identifiers[0].Value));
        var points = Assert.Single(sample.Paths).Points;
        // "[2,2]" gives the shape, two points of two coordinates, so 3,4,5,6 becomes (3, 4) and
        // (5, 6).
        Assert.Equal([(3, 4), (5, 6)], points.Select(p => (p.X, p.Y)));
        Assert.Equal([1.5f, 2f], sample.Averages);
        var grade = sample.Variables[0];
        // Variable ids are hexadecimal too: "10" gives 0x10 = 16.
        Assert.Equal(("Grade", 0x10, "Good", 2), (grade.Name, grade.Id, grade.Qualitative.ClassName, grade.Qualitative.Id));
        // A qualitative variable has no quantitative part.
        Assert.Null(grade.Quantitative);
        var moisture = sample.Variables[1];
        Assert.Equal(("Moisture", 0x11, "%", 12.5f), (moisture.Name, moisture.Id, moisture.Quantitative.Unit, moisture.Quantitative.Value));
        Assert.Equal((3, 0.25f), (sample.Descriptors[0].Id, sample.Descriptors[0].Value));
        // Nested samples stay children of their sample.
        Assert.Equal(2, Assert.Single(sample.Samples).Segmentation);
    }

    [Fact]
    public void MeasurementXml_WithTwoSamplesNodes_ConvertsBoth()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var xml = Path.Combine(folder, "measurement.xml");
        File.WriteAllText(xml, """<measurement><samples><sample segmentation="1"/></samples><samples><sample segmentation="2"/></samples></measurement>""");

        Assert.True(SettingsMigrate.MigrateXmlToProto(xml));

        var root = Sample.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(folder, "measurement.dat")));
        // Samples from every samples node are joined in document order.
        Assert.Equal([1, 2], root.Samples.Select(s => s.Segmentation));
    }

    [Fact]
    public void MeasurementXml_WithoutSamples_WritesNothing()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var xml = Path.Combine(folder, "measurement.xml");
        File.WriteAllText(xml, "<measurement><samples/></measurement>");

        // With no sample, nothing is migrated, so the result is false and no file is written.
        Assert.False(SettingsMigrate.MigrateXmlToProto(xml));
        Assert.False(File.Exists(Path.Combine(folder, "measurement.dat")));
    }
}
