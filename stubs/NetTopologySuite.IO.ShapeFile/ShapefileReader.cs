// Stand-in for NetTopologySuite.IO.ShapefileReader (NetTopologySuite.IO.ShapeFile is not served on NuGet):
// reads the main file (.shp) of an Esri shapefile, as laid out in Esri's shapefile technical description,
// into NetTopologySuite geometries. Attributes (.dbf) are not read.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using NetTopologySuite.Geometries;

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

/// <summary>The 100-byte main file header.</summary>
public class ShapefileHeader
{
    internal ShapefileHeader(ReadOnlySpan<byte> b)
    {
        if (BinaryPrimitives.ReadInt32BigEndian(b) != 9994) throw new InvalidDataException("Not a shapefile (file code).");
        FileLength = BinaryPrimitives.ReadInt32BigEndian(b[24..]) * 2L;
        ShapeType = (ShapeGeometryType)BinaryPrimitives.ReadInt32LittleEndian(b[32..]);
    }

    public ShapeGeometryType ShapeType { get; }
    /// <summary>Length of the .shp file in bytes.</summary>
    public long FileLength { get; }
}

public class ShapefileReader
{
    private readonly byte[] _data;
    private readonly GeometryFactory _factory;

    public ShapefileReader(string filename)
    {
        var path = File.Exists(filename) ? filename : Path.ChangeExtension(filename, ".shp");
        _data = File.ReadAllBytes(path);
        if (_data.Length < 100) throw new InvalidDataException("Shapefile too short: " + path);
        Header = new ShapefileHeader(_data);
        _factory = new GeometryFactory();
    }

    public ShapefileHeader Header { get; }

    /// <summary>All records in file order; null shapes are left out.</summary>
    public GeometryCollection ReadAll()
    {
        var geometries = new List<Geometry>();
        var end = (int)Math.Min(Header.FileLength, _data.Length);
        var pos = 100;
        while (pos + 8 <= end)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(_data.AsSpan(pos + 4)) * 2;
            var geometry = ReadShape(new Reader(_data, pos + 8, pos + 8 + length));
            if (geometry != null) geometries.Add(geometry);
            pos += 8 + length;
        }
        return _factory.CreateGeometryCollection(geometries.ToArray());
    }

    private Geometry ReadShape(Reader r)
    {
        var type = (ShapeGeometryType)r.Int();
        bool z = type is ShapeGeometryType.PointZM or ShapeGeometryType.LineStringZM or ShapeGeometryType.PolygonZM
            or ShapeGeometryType.MultiPointZM;
        bool m = z || type is ShapeGeometryType.PointM or ShapeGeometryType.LineStringM or ShapeGeometryType.PolygonM
            or ShapeGeometryType.MultiPointM;
        switch (type)
        {
            case ShapeGeometryType.NullShape:
                return null;
            case ShapeGeometryType.Point or ShapeGeometryType.PointZM or ShapeGeometryType.PointM:
            {
                double x = r.Double(), y = r.Double();
                double zv = z ? r.Double() : double.NaN;
                double mv = m && r.More ? r.Double() : double.NaN;
                return _factory.CreatePoint(MakeCoordinate(x, y, zv, mv, z, m));
            }
            case ShapeGeometryType.MultiPoint or ShapeGeometryType.MultiPointZM or ShapeGeometryType.MultiPointM:
            {
                r.Skip(32); // box
                var coordinates = ReadCoordinates(r, r.Int(), z, m);
                var points = Array.ConvertAll(coordinates, c => _factory.CreatePoint(c));
                return _factory.CreateMultiPoint(points);
            }
            case ShapeGeometryType.LineString or ShapeGeometryType.LineStringZM or ShapeGeometryType.LineStringM:
            {
                var parts = ReadParts(r, z, m);
                var lines = parts.ConvertAll(p => _factory.CreateLineString(p));
                return lines.Count == 1 ? lines[0] : _factory.CreateMultiLineString(lines.ToArray());
            }
            case ShapeGeometryType.Polygon or ShapeGeometryType.PolygonZM or ShapeGeometryType.PolygonM:
                return BuildPolygons(ReadParts(r, z, m));
            default:
                throw new NotSupportedException("Shape type not supported: " + type);
        }
    }

    private static Coordinate MakeCoordinate(double x, double y, double z, double m, bool hasZ, bool hasM) =>
        hasZ ? new CoordinateZM(x, y, z, m) : hasM ? new CoordinateM(x, y, m) : new Coordinate(x, y);

    /// <summary>Points of a multipoint record: XY pairs, then the Z range and values, then (optional) M.</summary>
    private static Coordinate[] ReadCoordinates(Reader r, int count, bool z, bool m)
    {
        var xy = new double[count * 2];
        for (var i = 0; i < xy.Length; i++) xy[i] = r.Double();
        var zs = ReadMeasures(r, count, z);
        var ms = ReadMeasures(r, count, m && r.More);
        var result = new Coordinate[count];
        for (var i = 0; i < count; i++)
            result[i] = MakeCoordinate(xy[2 * i], xy[2 * i + 1], zs?[i] ?? double.NaN, ms?[i] ?? double.NaN, z, m);
        return result;
    }

    private static double[] ReadMeasures(Reader r, int count, bool present)
    {
        if (!present) return null;
        r.Skip(16); // range
        var values = new double[count];
        for (var i = 0; i < count; i++) values[i] = r.Double();
        return values;
    }

    /// <summary>Parts of a polyline or polygon record, each as its coordinates.</summary>
    private static List<Coordinate[]> ReadParts(Reader r, bool z, bool m)
    {
        r.Skip(32); // box
        int numParts = r.Int(), numPoints = r.Int();
        var starts = new int[numParts + 1];
        for (var i = 0; i < numParts; i++) starts[i] = r.Int();
        starts[numParts] = numPoints;
        var all = ReadCoordinates(r, numPoints, z, m);
        var parts = new List<Coordinate[]>(numParts);
        for (var i = 0; i < numParts; i++) parts.Add(all[starts[i]..starts[i + 1]]);
        return parts;
    }

    /// <summary>Clockwise rings are shells; counter-clockwise rings are holes of the shell that holds them.</summary>
    private Geometry BuildPolygons(List<Coordinate[]> rings)
    {
        var shells = new List<(LinearRing shell, List<LinearRing> holes)>();
        var holes = new List<LinearRing>();
        foreach (var coordinates in rings)
        {
            var ring = _factory.CreateLinearRing(coordinates);
            if (Algorithm.Orientation.IsCCW(ring.CoordinateSequence)) holes.Add(ring);
            else shells.Add((ring, new List<LinearRing>()));
        }

        foreach (var hole in holes)
        {
            var owner = shells.FindIndex(s => _factory.CreatePolygon(s.shell).Contains(hole.StartPoint));
            if (owner >= 0) shells[owner].holes.Add(hole);
            else shells.Add((hole, new List<LinearRing>())); // a lone counter-clockwise ring stands as its own shell
        }

        var polygons = shells.ConvertAll(s => _factory.CreatePolygon(s.shell, s.holes.ToArray()));
        return polygons.Count == 1 ? polygons[0] : _factory.CreateMultiPolygon(polygons.ToArray());
    }

    /// <summary>Little-endian reader over one record's content.</summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _pos;

        public Reader(byte[] data, int start, int end)
        {
            _data = data;
            _pos = start;
            _end = Math.Min(end, data.Length);
        }

        public bool More => _pos < _end;
        public int Int() => Take(4, () => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_pos)));
        public double Double() => Take(8, () => BinaryPrimitives.ReadDoubleLittleEndian(_data.AsSpan(_pos)));
        public void Skip(int n) => Take(n, () => 0);

        private T Take<T>(int n, Func<T> read)
        {
            if (_pos + n > _end) throw new InvalidDataException("Shapefile record ends early.");
            var value = read();
            _pos += n;
            return value;
        }
    }
}
