/*
 * Writes small shapefiles into a per-instance temporary directory with the NetTopologySuite Esri
 * writer and loads each one through ShapefileSegmentation, checking the polygons and points it
 * collects. Dispose deletes the directory and every file written to it.
 */
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

[Collection("BreezeWorkflow")]
public class ShapefileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("shape-").FullName;
    private readonly GeometryFactory _factory = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, params Geometry[] geometries)
    {
        var path = Path.Combine(_dir, name + ".shp");
        // Each geometry becomes a feature with the same "id" value of 1, so the written features
        // differ only by shape.
        Shapefile.WriteAllFeatures(geometries.Select(g => (IFeature)new Feature(g, new AttributesTable { { "id", 1 } })), path);
        return path;
    }

    private ShapefileSegmentation Init(string file)
    {
        var segmentation = new ShapefileSegmentation(new ShapefileSegmentation.Info());
        // The path is set before Init, since the collected lists are read right after Init
        // returns.
        segmentation.File.Text = file;
        segmentation.Init(new RtWorkflow(), new WorkflowInfo(), null, null);
        return segmentation;
    }

    /// <summary>
    /// Four corners plus the first corner again, which closes the ring.
    /// </summary>
    private Polygon Square(double x, double y, double size) => _factory.CreatePolygon(
        [new(x, y), new(x, y + size), new(x + size, y + size), new(x + size, y), new(x, y)]);

    [Fact]
    public void ShapefileSegmentationReadsPolygonsAndPointsOfAShapefile()
    {
        var polygons = Init(Write("areas", Square(0, 0, 10), Square(20, 20, 5), Square(0, 0, 10)));
        // Repeated shapes are kept once.
        Assert.Equal(2, polygons.Polygons.Count);
        // Envelope takes (minX, maxX, minY, maxY), so the 5-unit square at (20, 20) spans 20 to 25
        // on both axes. Finding it at index 1 shows that the order of first appearance is kept.
        Assert.Equal(new Envelope(20, 25, 20, 25), polygons.Polygons[1].EnvelopeInternal);
        Assert.Empty(polygons.Points);

        var points = Init(Write("spots", _factory.CreatePoint(new Coordinate(3, 4)), _factory.CreatePoint(new Coordinate(7, 1))));
        Assert.Equal([new Coordinate(3, 4), new Coordinate(7, 1)], points.Points.Select(p => p.Coordinate));

        // Other shape types are refused.
        var line = _factory.CreateLineString([new(0, 0), new(5, 5)]);
        Assert.Throws<NotImplementedException>(() => Init(Write("lines", line)));
    }
}
