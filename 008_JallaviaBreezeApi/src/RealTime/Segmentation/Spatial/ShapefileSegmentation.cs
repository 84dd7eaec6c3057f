using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    /// <summary>
    /// Segmentation function that selects regions based on an external shapefile
    /// containing points or polygons.
    /// </summary>
    public class ShapefileSegmentation : AbstractSegmentation
    {
        private readonly FileParameter parameter;
        private readonly NumberParameter radiusParameter;
        private List<Polygon> _polygons;
        private List<Point> _points;
        private int _radius;
        private int _diameter;

        /// <summary>
        /// Descriptor class for <see cref="ShapefileSegmentation"/>.
        /// </summary>
        public class Info : AbstractSegmentationInfo
        {
            /// <inheritdoc/>
            public override AbstractBreezeFunction CreateFunction()
            {
                return new ShapefileSegmentation(this);
            }

            /// <inheritdoc/>
            public override string Name => "ShapefileSegmentation";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShapefileSegmentation"/> class.
        /// Adds parameters for shapefile path and point radius.
        /// </summary>
        /// <param name="info">Function descriptor containing metadata about the function.</param>
        public ShapefileSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(parameter = new FileParameter("file", ""));
            AddParameter(radiusParameter = new NumberParameter("radius", 10));
            AddOutput("value");
        }

        /// <summary>
        /// Gets the shapefile parameter.
        /// </summary>
        public FileParameter File => parameter;

        /// <inheritdoc/>
        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            // The file is read once here, in Init.
            ShapefileReader reader = new ShapefileReader(parameter.GetFileUsingConstants(workflow));
            ShapefileHeader header = reader.Header;
            // Only plain and ZM point and polygon files are accepted. Any other shape type,
            // including the Z and M variants and multipoint, throws.
            switch (header.ShapeType)
            {
                case ShapeGeometryType.Point:
                case ShapeGeometryType.Polygon:
                case ShapeGeometryType.PointZM:
                case ShapeGeometryType.PolygonZM:
                    break;
                default:
                    throw new NotImplementedException(header.ShapeType + " not supported yet");
            }

            _radius = radiusParameter.ValueInt;
            // A radius of 10 gives a diameter of 20.
            _diameter = _radius * 2;

            _polygons = new List<Polygon>();
            _points = new List<Point>();

            foreach (Geometry geometry in reader.ReadAll())
            {
                // Multi-part geometries are split into their members. Members that are neither
                // polygon nor point are dropped.
                for (int i = 0; i < geometry.NumGeometries; i++)
                {
                    Geometry geometryN = geometry.GetGeometryN(i);
                    if (geometryN is Polygon polygon)
                    {
                        _polygons.Add(polygon);
                    }
                    else if (geometryN is Point point)
                    {
                        _points.Add(point);
                    }
                }
            }

            // Repeats are removed by Geometry equality, keeping the first occurrences in their
            // order.
            _polygons = _polygons.Distinct().ToList();
            _points = _points.Distinct().ToList();
        }

        /// <summary>
        /// Gets the polygons from the shapefile.
        /// </summary>
        public List<Polygon> Polygons => _polygons;

        /// <summary>
        /// Gets the points from the shapefile.
        /// </summary>
        public List<Point> Points => _points;

        /// <summary>
        /// Places the shapes on the measurement through the "map info" of its raw header (ENVI:
        /// projection, reference pixel x and y (1-based), easting and northing of that pixel, pixel
        /// width and height). A polygon becomes the object of its pixels; a point becomes a disc of
        /// "radius" pixels. Shapes outside the base area are left out; without map info nothing is
        /// found.
        /// </summary>
        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
        {
            var list = new SpatialObjectList();
            var mapInfo = framesAndRefs.Measurement?.RawFile?.ReadHeader()?.MapInfo;
            if (mapInfo == null || mapInfo.Length < 7 || framesAndRefs.Frames.Empty)
                return list;

            double Number(int i) => double.Parse(mapInfo[i].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            var (refX, refY, easting, northing, sizeX, sizeY) = (Number(1), Number(2), Number(3), Number(4), Number(5), Number(6));
            var gx = easting - (refX - 1) * sizeX;
            var gy = northing + (refY - 1) * sizeY;
            var pixels = framesAndRefs.Frames.Width.Value;
            var lines = framesAndRefs.Frames.Count;
            var box = baseArea.BoundingBox;

            foreach (var polygon in _polygons)
            {
                var points = polygon.ExteriorRing.Coordinates
                    .Select(c => ToRelativePoint(c, pixels, lines, gx, gy, sizeX, sizeY))
                    .Select(p => (p[0], p[1])).ToList();
                if (points.Count >= 3 && points.Any(p => box.IsInside(p.Item1, p.Item2)))
                    list.Add(new RtIdentifiedShapeObject(points));
            }

            foreach (var point in _points)
            {
                var center = ToRelativePoint(point.Coordinate, pixels, lines, gx, gy, sizeX, sizeY);
                if (!box.IsInside(center[0], center[1]))
                    continue;
                var disc = new RtIdentifiedObject(0);
                for (var y = center[1] - _radius; y <= center[1] + _radius; y++)
                    for (var x = center[0] - _radius; x <= center[0] + _radius; x++)
                        if ((x - center[0]) * (x - center[0]) + (y - center[1]) * (y - center[1]) <= _radius * _radius &&
                            x >= 0 && y >= 0 && x < pixels && y < lines)
                            disc.Add(x, y);
                disc.AnalyseObject(ObjectModes);
                list.Add(disc);
            }

            return list;
        }

        /// <summary>
        /// Maps a map coordinate to a pixel and line, with gx, gy as the top-left corner. Y falls
        /// as lines grow, so pY works out to (gy - Y) / pixelYsize. With gy 2000 and pixelYsize
        /// 0.5, Y 1990 maps to line 20. Casting truncates toward zero.
        /// </summary>
        static int[] ToRelativePoint(in Coordinate point, int pixels, int lines, double gx, double gy, double pixelXsize, double pixelYsize)
        {
            double x2 = gx + pixels * pixelXsize;
            double y2 = gy - lines * pixelYsize;

            double gSizeX = x2 - gx;
            double gSizeY = gy - y2;

            double scaleX = pixels / gSizeX;
            double scaleY = lines / gSizeY;

            int pX = (int)((point.X - gx) * scaleX);
            int pY = (int)(lines - (point.Y - y2) * scaleY);

            return new[] { pX, pY };
        }
    }
}
