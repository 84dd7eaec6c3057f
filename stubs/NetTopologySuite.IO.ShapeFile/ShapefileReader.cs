// Stand-in for NetTopologySuite.IO.ShapefileReader (NetTopologySuite.IO.ShapeFile is not served on NuGet):
// only the surface that ShapefileSegmentation calls. The reading is handed on to the served
// NetTopologySuite.IO.Esri.Shapefile package.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;

namespace NetTopologySuite.IO;

/// <summary>Shape types with their codes in the file.</summary>
public enum ShapeGeometryType
{
    NullShape = 0,
    Point = 1,
    LineString = 3,
    Polygon = 5,
    MultiPoint = 8,
    PointZM = 11,
    LineStringZM = 13,
    PolygonZM = 15,
    MultiPointZM = 18,
    PointM = 21,
    LineStringM = 23,
    PolygonM = 25,
    MultiPointM = 28,
    MultiPatch = 31
}

/// <summary>The main file header's shape type.</summary>
public class ShapefileHeader
{
    internal ShapefileHeader(ShapeGeometryType shapeType) => ShapeType = shapeType;

    public ShapeGeometryType ShapeType { get; }
}

public class ShapefileReader
{
    private readonly string _path;

    public ShapefileReader(string filename)
    {
        _path = System.IO.File.Exists(filename) ? filename : System.IO.Path.ChangeExtension(filename, ".shp");
        Header = new ShapefileHeader((ShapeGeometryType)(int)Shapefile.GetShapeType(_path));
    }

    public ShapefileHeader Header { get; }

    /// <summary>All records in file order; null shapes are left out.</summary>
    public GeometryCollection ReadAll() =>
        new GeometryFactory().CreateGeometryCollection(Shapefile.ReadAllGeometries(_path).Where(g => g != null && !g.IsEmpty).ToArray());
}
