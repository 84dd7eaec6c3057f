/*
 * Builds a detected object from a Sample. It copies the sample's line range, segmentation id,
 * center, first border path and bounding box, and gets start and end timestamps by using the box's
 * rows as indexes into the frame list. Each descriptor tree node is paired with the sample's value
 * for that node's Id, so descriptor order follows the node list. The nested Dto flattens the
 * object and its Children recursively for System.Text.Json serialization with source-generated
 * metadata, and ToJson goes through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples;

public class PredictionObject
{
    private readonly RtRectangle _boundingBox;
    private readonly bool _childObject;
    private readonly List<Workflow.ValueDescriptor> _valueDescriptors;

    public int CameraId { get;  }
    public string Id { get; }
    public long StartTime { get; }
    public long EndTime { get; }
    public long EndLine { get; }
    /// <summary>
    /// Casts the first descriptor's value to a byte; with an empty node list, First() throws
    /// InvalidOperationException.
    /// </summary>
    public byte ClassId => (byte)_valueDescriptors.First().Value;
    public List<Workflow.ValueDescriptor> ValueDescriptors => _valueDescriptors;
    public bool CreateObjectShape { get; }
    public string SegmentationId { get; }
    public long StartLine { get; }
    /// <summary>
    /// A public field, so a clone made by Copy shares this same list with the original.
    /// </summary>
    public IList<PredictionObject> Children = new List<PredictionObject>();
    public RtPixelFloat CenterPoint { get; } 
    public RtPixelList BorderPoints { get; private set; }

    public PredictionObject(int cameraId, Sample sample, in RtFrameStackList frames, IReadOnlyList<DescriptorTreeNode> nodes,
        bool createObjectShape, bool childObject)
    {
        CameraId = cameraId;
        Id = Guid.NewGuid().ToString();
        CreateObjectShape = createObjectShape;
        _childObject = childObject;

        var spatialObject = sample.SpatialObject;
        StartLine = sample.StartLine;
        EndLine = sample.EndLine;
        SegmentationId = sample.SegmentationId;
        CenterPoint = spatialObject.CenterPoint;
        BorderPoints = spatialObject.Path.First;
        _boundingBox = spatialObject.BoundingBox;
        
        // The bounding box's Y is used directly as a frame index, so each row of the box
        // corresponds to one frame.
        StartTime = frames[_boundingBox.Y].UtcTicks;
        // The last row the box covers, e.g. Y=10 and Height=5 give index 14.
        var sampleEndIndex = _boundingBox.Y + _boundingBox.Height - 1;
        // The index is clamped to the last frame when the box runs past the frame list; a negative
        // index (Y=0, Height=0 gives -1) falls back to StartTime.
        EndTime = sampleEndIndex >= 0 ? frames[Math.Min(sampleEndIndex, frames.Count-1)].UtcTicks : StartTime;

        // Entry i always matches nodes[i], which is what ClassId and the Dto's Descriptors array
        // rely on.
        _valueDescriptors = new List<Workflow.ValueDescriptor>(nodes.Count);
        for (var i = 0; i < nodes.Count; i++)
        {
            var descriptorTreeNode = nodes[i];
            _valueDescriptors.Add(new Workflow.ValueDescriptor(
                descriptorTreeNode.AliasOrNodeString,
                descriptorTreeNode.AnalyseUid,
                sample.DescriptorHolder[descriptorTreeNode.Id]));
        }
    }

    public PredictionObject Copy()
    {
        // MemberwiseClone shares every reference field, including _valueDescriptors and Children;
        // only BorderPoints is replaced, with the result of its own Copy.
        var newObject = (PredictionObject)MemberwiseClone();
        newObject.BorderPoints = BorderPoints.Copy();
        return newObject;
    }
    
    public class Dto
    {
        public string Id { get; }
        public int CameraId { get; }
        public string SegmentationId { get; }
        public long StartTime { get; }
        public long EndTime { get; }
        public long StartLine { get; }
        public long EndLine { get; }
        public IList<Dto> Children { get; }
        public float[] Descriptors { get; }
        
        public string ToJson(bool indented = false)
        {
            // Picks one of the two cached type infos, so serializer options are not rebuilt on
            // each call.
            return JsonSerializer.Serialize(this,  indented ? IndentedJsonContext : DefaultJsonContext);
        }
        
        /// <summary>
        /// Named literals let NaN or infinite descriptor values be written as strings instead of
        /// throwing, and null properties are left out.
        /// </summary>
        private static readonly JsonTypeInfo<Dto> DefaultJsonContext = new PredictionObjectJsonContext(new JsonSerializerOptions
        {
            WriteIndented = false,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        }).Dto;
            
        private static readonly JsonTypeInfo<Dto> IndentedJsonContext = new PredictionObjectJsonContext(new JsonSerializerOptions
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        }).Dto;
        
        /// <summary>
        /// Shared by every Dto without children, so Children is never null and serializes as an
        /// empty array; it must not be modified.
        /// </summary>
        private static readonly List<Dto> EmptyList = new();

        /// <summary>
        /// Stays null unless CreateObjectShape is set, so the property is then omitted.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ShapeObject Shape { get; set; }
            
        public class ShapeObject
        {
            public ushort[] Center { get; set; }
            public ushort[][] Border { get; set; }
        }
            
        public Dto(PredictionObject obj)
        {
            // Top-level objects get Y coordinates relative to the top of their bounding box; child
            // objects keep theirs unchanged.
            var yOffset = obj._childObject ? 0 : obj._boundingBox.Y;
            Id = obj.Id;
            CameraId = obj.CameraId;
            StartTime = obj.StartTime;
            EndTime = obj.EndTime;
            StartLine = obj.StartLine;
            EndLine = obj.EndLine;
            SegmentationId = obj.SegmentationId;
            
            var descriptorsCount = obj._valueDescriptors.Count;
            Descriptors = new float[descriptorsCount];
            for (var i = 0; i < descriptorsCount; i++)
                Descriptors[i] = obj._valueDescriptors[i].Value;
            
            var childrenCount = obj.Children.Count;
            if (childrenCount > 0)
            {
                Children = new List<Dto>(childrenCount); 
                for (var i = 0; i < childrenCount; i++)
                    Children.Add(new Dto(obj.Children[i]));
            }
            else
            {
                Children = EmptyList;
            } 
            
            if (obj.CreateObjectShape)
            {
                var center = new ushort[2];
                center[0] = (ushort)obj.CenterPoint.X; 
                // The cast truncates, e.g. a center Y of 12.7 with yOffset 10 becomes 2.
                center[1] = (ushort)(obj.CenterPoint.Y - yOffset); 
                var objLength = obj.BorderPoints.Length;
                var borders = new ushort[objLength][]; 
                var pixels = obj.BorderPoints.Pixels;
                for (var i = 0; i < objLength; i++)
                {
                    borders[i] = new ushort[2]; 
                    borders[i][0] = (ushort)pixels[i].X; 
                    borders[i][1] = (ushort)(pixels[i].Y - yOffset);
                }

                Shape = new ShapeObject { 
                    Center = center,
                    Border = borders
                };
            }
        }

        
    }
        
    public record PredictionObjectEventSettings(bool IncludeChildObject = true, bool FlattenEvents = false);
    
    /// <summary>
    /// One descriptor per line, using each ValueDescriptor's ToString.
    /// </summary>
    public override string ToString() => string.Join("\n", _valueDescriptors);
    public string ToJson(bool indented = false) => new Dto(this).ToJson(indented);
}
