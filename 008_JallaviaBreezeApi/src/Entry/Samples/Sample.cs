using SkiaSharp;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Jallavia.Breeze.Api.Entry.Samples
{
/// <summary>
/// A sample created by a segmentation algorithm. Samples are organized in a tree structure.
/// Each segmentation creates a node in a sample tree. The tree can be thought of as a tree by
/// region where every node contain a subset of the parent node's region.
/// </summary>
/// <remarks>
/// Samples can contain values that are parsed in the variables xml tag and
/// calculated values as well as paths for computed average profiles.
/// </remarks>
public class Sample : ObjectWithChildrenAndParent<Sample, Sample>
{
public PredictionObject PredictionObjectOnSample;

/// <summary>
/// The child sample list.
/// </summary>
private readonly List<Sample> _childList = new List<Sample>(10);
/// <summary>
/// Holds all descriptor results created from this sample on the different steps of the RealTime runtime worklow.
/// </summary>
public DescriptorHolder DescriptorHolder { get; } = new DescriptorHolder();
/// <summary>
/// Contains the identifier values of this sample.
/// </summary>
public SampleIdentifierProperties IdProperties { get; set; } = new SampleIdentifierProperties();
private Dictionary<string, string>? Attributes = new Dictionary<string, string>();
/// <summary>
/// Contains the sample path. Equal to a region of a segmented object.
/// </summary>
public readonly SamplePath SamplePath = new SamplePath();
/// <summary>
/// The calculated or parsed values.
/// </summary>
public SampleValues SampleValues { get; set; } = new SampleValues();

/// <summary>
/// The segmentation method uid. Empty on the root object.
/// </summary>
public string SegmentationId { get; set; }
/// <summary>
/// The parent sample. Null on the root object.
/// </summary>
public sealed override Sample Parent { get; set; }
/// <summary>
/// Optional spatial object that represent the region of this sample.
/// The spatial object holds segmentation mask with indices into the raw frame. It tells exactly which pixels belonged to the sample.
/// </summary>
/// <remarks>
/// The sample path is a different representation of the spatial object. It holds the border of a closed shape
/// that is used in Graphical User Interfaces. 
/// </remarks>
public ISpatialObject SpatialObject { get; set; }
/// <summary>
/// Position of this sample among the children of its parent, starting at 1.
/// </summary>
public long Index { get; set; }
/// <summary>
/// The frame number of the root object. Since a sample may not cover the whole spatial frame, we need this to calculate actual coordinates.
/// </summary>
public long FrameNumber { get; private set; }
/// <summary>
/// The start-line on the spatial frame where this sample begins.
/// </summary>
public long StartLine { get; private set; }
/// <summary>
/// The end-line on the spatial frame where this sample ends.
/// </summary>
public long EndLine { get; private set; }
/// <summary>
/// Lists the child samples of this sample.
/// </summary>
public override IList<Sample> ChildList => _childList;

public bool IsRoot => Parent == null;
/// <summary>
/// The measurement this sample belongs to.
/// </summary>
public Measurement? Measurement { get; set; }
/// <summary>
/// Contains properties of the grid of the image that this sample is contained in.
/// </summary>
public IndexOrderDescriptor.SpatialObjectGrid? SampleGrid { get; internal set; }
#region Constructors

/// <summary>
/// Initializes a new instance of the <see cref="Sample"/> class.
/// </summary>
/// <param name="spatialObject">The spatial object for the sample.</param>
public Sample(ISpatialObject? spatialObject = null)
{
SpatialObject = spatialObject;
}

/// <summary>
/// Initializes a new instance of the <see cref="Sample"/> class representing a segmentation area.
/// </summary>
/// <param name="segmentationId">The segmentation identifier for this sample.</param>
public Sample(string segmentationId)
{
SegmentationId = segmentationId;
}

/// <summary>
/// Initializes a new instance of the <see cref="Sample"/> class from an XML node.
/// </summary>
/// <param name="measurement">The measurement this sample belongs to.</param>
/// <param name="node">The XML node containing sample data.</param>
/// <param name="parent">The parent sample, if any.</param>
public Sample(Measurement measurement, XmlNode node, Sample? parent = null)
{
Measurement = measurement;
Parent = parent;
RtWorkflow workFlow = measurement.Workflow;
IdentifierList idList = workFlow.Identifiers;
for (int i = 0; i < node.Attributes!.Count; i++)
{
XmlNode item = node.Attributes.Item(i)!;
if (item.Name.Equals("segmentation"))
{
SegmentationId = item.Value;
}
else
{
// Attributes other than segmentation are kept as they are so WriteXml writes them back out.
Attributes.Add(item.Name, item.Value);
}
}

foreach (XmlNode child in node.ChildNodes!)
{
string childName = child.LocalName;
if (childName.Equals("identifiers"))
{
IdProperties.ParseIdentifiers(idList, child);
}
else if (childName.Equals("id"))
{
}
else if (childName.Equals("settings"))
{
SamplePath.Parse(child);
}
else if (childName.Equals("variables"))
{
SampleVariableValueParser.ParseVariables(workFlow.FactorHolder, child, this);
}
else if (childName.Equals("descriptors"))
{
DescriptorHolder.ParseResults(child);
}
else if (childName.Equals("samples")) // Parses samples recursively...
{
{
foreach (XmlNode grandChild in child.ChildNodes!)
{
if (grandChild.LocalName.Equals("sample"))
{
// Children are built recursively with this sample as parent, and AddChild numbers them in document
// order.
AddChild(new Sample(measurement, grandChild, this));
}
}
}
}
}
}
#endregion

public void WriteXml(XmlElement samplesNode, RtWorkflow workflow)
{
XmlElement sampleNode = XmlParserHelper.AddElement(samplesNode, "sample");
if (SegmentationId != null)
{
sampleNode.SetAttribute("segmentation", SegmentationId);
}

if (SpatialObject != null)
{
// pixelCount is written for output only; the XML constructor reads it back into Attributes, not
// into a spatial object.
sampleNode.SetAttribute("pixelCount", SpatialObject.PixelCount.ToString());
}

if (Attributes != null)
{
foreach (var kvp in Attributes)
{
sampleNode.SetAttribute(kvp.Key, kvp.Value);
}
}

XmlElement idNode = XmlParserHelper.AddElement(sampleNode, "identifiers");
foreach (IdentifierList.Identifier identifier in workflow.Identifiers.List)
{
// An id element is written for every workflow identifier, even one with no value on this sample.
XmlParserHelper.AddElement(idNode, "id", IdProperties.GetValue(identifier))
.SetAttribute("name", identifier.Name);
}

XmlElement settingsNode = XmlParserHelper.AddElement(sampleNode, "settings");
SamplePath.Save(settingsNode);
SampleVariableValueParser.CreateSampleVariablesNode(sampleNode, this, workflow);
DescriptorHolder.WriteResults(XmlParserHelper.AddElement(sampleNode, "descriptors"));

foreach (Sample other in ChildList)
{
// Each child gets its own samples element instead of one shared wrapper; the reader accepts both
// because it scans every samples element.
XmlElement child = XmlParserHelper.AddElement(sampleNode, "samples");
other.WriteXml(child, workflow);
}
}

/// <summary>
/// Clears this sample and sets the provided values.
/// </summary>
/// <param name="spatialObject">The spatial object for the sample.</param>
/// <param name="frameNumber">The frame number of the root object.</param>
/// <param name="segmentationId">The segmentation identifier for this sample.</param>
/// <param name="attributes">Optional attributes written with the sample.</param>
public void Clear(ISpatialObject spatialObject, long frameNumber, string segmentationId, Dictionary<string, string>? attributes = null)
{
SpatialObject = spatialObject;
SegmentationId = segmentationId;
// This may set Attributes to null; WriteXml checks for that.
Attributes = attributes;
FrameNumber = frameNumber;
RtRectangle rect = spatialObject.BoundingBox;
// The start line is given in absolute frame lines: the bounding box Y is added to the frame number
// of the root object. For frameNumber 1000, Y 20 and height 50, the sample spans lines 1020 to
// 1070.
StartLine = frameNumber + rect.Y;
EndLine = StartLine + rect.Height;
_childList.Clear();
IdProperties.Clear();
SampleValues.Clear();
DescriptorHolder.Clear();
SamplePath.SetAverageProfiles(null);
// Dropping the parent link, together with clearing the child list, breaks the tree references so a
// reused sample no longer keeps its old tree reachable.
Parent = null; //some samples are nulled this way, since Sample has a reference to parent
Measurement = null;
}
/// <summary>
/// Add a child sample to this sample. Sets the index and parent on the provided child as well.
/// </summary>
/// <param name="sample">The child sample to add the hierarchy under this sample.</param>
/// <returns>The added child sample.</returns>
public Sample AddChild(Sample sample)
{
sample.Parent = this;
_childList.Add(sample);
// Index is the 1-based position right after the add; removing children elsewhere does not renumber
// the rest.
sample.Index = _childList.Count;
return sample;
}
/// <summary>
/// Gets the child sample at the specified index.
/// </summary>
/// <param name="i">The zero-based index of the child sample.</param>
/// <returns>The child sample at the specified index.</returns>
public Sample this[int i] => _childList[i];
/// <summary>
/// Gets the child sample at the specified index.
/// </summary>
/// <param name="i">The zero-based index.</param>
/// <returns>The child sample.</returns>
public Sample GetChild(int i)
{
return _childList[i];
}

/// <summary>
/// Executes an action for every sample in this sample's hierarchy.
/// </summary>
/// <param name="action">The action to perform on each sample.</param>
public void ForEverySample(Action<Sample> action)
{
action.Invoke(this);
for (int i = 0; i < ChildList.Count; i++)
{
ChildList[i].ForEverySample(action);
}
}

/// <summary>
/// Executes an action for each sample at a specific segmentation level.
/// </summary>
/// <param name="segmentationLevel">The segmentation level to target (0-based).</param>
/// <param name="includeChildObjects">Whether to also include all child objects of the specified level.</param>
/// <param name="action">The action to perform on each matching sample. Second parameter indicates if it's part of a parent's region.</param>
public void ForEachSample(int segmentationLevel, bool includeChildObjects, Action<Sample, bool> action)
{
ForEachSampleAtDepth(this, 0, segmentationLevel, includeChildObjects, action);
}

private static void ForEachSampleAtDepth(Sample sample, int currentDepth, int segmentationLevel, bool includeChildObjects,
Action<Sample, bool> action)
{
int childLevel = currentDepth + 1;
// Samples above the target level are only walked through. The bool passed on is true for
// descendants below the target level, which are reached only when includeChildObjects is set.
if (currentDepth >= segmentationLevel)
{
action.Invoke(sample, currentDepth > segmentationLevel);
}

// Recursion below the target level happens only with includeChildObjects, so with false the walk
// stops at the target depth.
if ((currentDepth < segmentationLevel) || includeChildObjects)
{
for (int i = 0; i < sample.ChildList.Count; i++)
{
ForEachSampleAtDepth(sample.ChildList[i], childLevel, segmentationLevel, includeChildObjects, action);
}
}
}

/// <summary>
/// Gets the root parent of this sample.
/// </summary>
/// <returns>The root sample in the hierarchy.</returns>
public Sample Root()
{
Sample parent = this;
while (true)
{
Sample? other = parent.Parent;
if (other == null)
{
return parent;
}
// Parent was just checked to be non-null, so IsRoot is false here and this branch never returns.
if (parent.IsRoot)
{
return parent;
}
parent = other;
}
}

/// <summary>
/// Returns a string that represents the current object.
/// </summary>
/// <returns>A string that represents the current object.</returns>
public override string ToString()
{
Measurement? measurement = Root().Measurement;
if (measurement != null)
{
RtWorkflow workflow = measurement.Workflow;
IdentifierList.Identifier? identifier = workflow.Identifiers.List.FirstOrDefault();
if (identifier != null)
{
return identifier.Value(this);
}
// The cast throws if the first category factor is not a CategoryFactor.
CategoryFactor? categoryFactor = (CategoryFactor?)workflow.CategoryFactors.FirstOrDefault();
if (categoryFactor != null)
{
return categoryFactor.GetStringValue(this);
}
return measurement.ToString();
}
return base.ToString();
}

/// <summary>Sets values from another sample that are missing in this sample.</summary>
/// <param name="other">The sample to copy missing values from.</param>
public void SetValuesIfMissing(Sample other)
{
SampleValues.SetValuesIfMissing(other.SampleValues);
IdProperties.SetValuesIfMissing(other.IdProperties);
}
/// <summary>
/// Sets values from another sample recursively to all child samples.
/// </summary>
/// <param name="other">The sample to copy values from.</param>
public void SetValuesRecursive(Sample other)
{
SetValuesIfMissing(other);
foreach (Sample child in ChildList)
{
child.SetValuesRecursive(other);
}
}
/// <summary>
/// Check if the other sample path is contained by this sample pathw.
/// </summary>
/// <param name="other">The sample to check.</param>
/// <returns>True if the reference point of the other sample lies inside this sample's path.</returns>
public bool Contains(Sample other)
{
return SamplePath.Contains(other.SamplePath);
}

/// <summary>
/// Gets the index of this sample among the samples with a specific segmentation ID that precede it
/// under its parent and under the earlier siblings of its parent.
/// </summary>
/// <param name="segId">The segmentation ID to filter by.</param>
/// <returns>The count of matching preceding samples.</returns>
public int GetIndex(string segId)
{
int index = 0;
Sample? parent = Parent;
if (parent != null)
{
Sample? grandparent = parent.Parent;
if (grandparent != null)
{
foreach (Sample child in grandparent.ChildList)
{
if (child == parent)
{
// Only siblings of the parent that come before it are counted; the loop stops at the parent
// itself.
break;
}
foreach (Sample child2 in child.ChildList)
{
// Samples of the same segmentation under earlier siblings of the parent are counted too, so
// numbering runs on across cousins instead of restarting under each parent.
if (segId.Equals(child2.SegmentationId))
{
index++;
}
}
}
}
foreach (Sample sample in parent.ChildList)
{
if (sample == this)
{
break;
}
if (segId.Equals(sample.SegmentationId))
{
index++;
}
}
}
return index;
}

/// <summary>
/// Gets the segmentation level of this sample (based on parent depth).
/// </summary>
/// <returns>The depth of this sample in the hierarchy.</returns>
public int GetSegmentationLevel()
{
int i = 0;
Sample? parent = this;
// The loop also ends on a null sample, so a chain broken by a null parent still returns the depth
// counted so far.
while (parent is { IsRoot: false })
{
i++;
parent = parent.Parent;
}
return i;
}

/// <summary>
/// Gets all samples with a specific identifier from this sample's hierarchy.
/// </summary>
/// <param name="uid">The segmentation ID to search for.</param>
/// <returns>A list of all samples matching the provided identifier.</returns>
public List<Sample> GetSamples(string uid)
{
List<Sample> samples = new List<Sample>();
// Level 0 with includeChildObjects visits this sample and every descendant.
ForEachSample(0, true, delegate(Sample sample, bool b)
{
if (uid.Equals(sample.SegmentationId))
{
samples.Add(sample);
}
});
return samples;
}

/// <summary>
/// Frees unmanaged resources that are owned by this sample. The sample is kept with relevant information like the path and pixel values.
/// Pass <c>true</c> to remove hierarchy below.
/// Samples consume large amount of memory and should be be cleared after usage.
/// </summary>
public void CleanUp(bool complete = true)
{
SamplePath.CleanUp();
if (complete)
{
SpatialObject = null;
// Children are cleaned recursively before the list is cleared, so the whole subtree lets go of its
// spatial objects and paths.
for (int i = 0; i < ChildList.Count; i++)
{
ChildList[i].CleanUp();
}
ChildList.Clear();
}
}
}

public class SampleIdentifierProperties
{
public readonly Dictionary<IdentifierList.Identifier, string> HashMap = new Dictionary<IdentifierList.Identifier, string>();

public void ParseIdentifiers(IdentifierList identifierList, XmlNode node)
{
foreach (XmlNode child in node.ChildNodes!)
{
string childName = child.Name.ToLower();
if (childName.Equals("id") || childName.Equals("identifier"))
{
string idName = child.Attributes!.GetNamedItem("name")!.Value!;
IdentifierList.Identifier? identifier = identifierList.GetIdentifier(idName);
if (identifier == null)
{
// Identifiers not yet known to the workflow are added to its list, so parsing can change the
// shared IdentifierList.
identifier = new IdentifierList.Identifier(idName);
identifierList.Add(identifier);
}
SetID(identifier, child.InnerText);
}
}
}

public string? GetValue(IdentifierList.Identifier identifier)
{
if (HashMap.TryGetValue(identifier, out var result))
{
return result;
}
return null;
}

public void SetID(IdentifierList.Identifier identifier, string? value)
{
// Blank or whitespace values remove the entry instead of storing it, so GetValue returns null for
// them.
if (value != null && value.Trim().Length > 0)
{
HashMap[identifier] = value;
return;
}
HashMap.Remove(identifier);
}

public Dictionary<IdentifierList.Identifier, string> Values
{
get { return HashMap; }
}

public void SetValuesIfMissing(SampleIdentifierProperties other)
{
foreach (var anotherKvp in other.Values)
{
// TryAdd keeps existing values; only identifiers that are missing here are copied.
HashMap.TryAdd(anotherKvp.Key, anotherKvp.Value);
}
}

public void Clear()
{
HashMap.Clear();
}
}

/// <summary>
/// If a UpdateSamples node is created, the selection path will contain the xml values of the graphics path that a user
/// has drawn to tell the segmentation algorithm what the sample is. Otherwise, the path will only contain the reference point.
/// All values in the selection list are stored in Images coordinates, not screen coordinates.
/// </summary>
public class SamplePath
{
private readonly List<SelectionPath> _selectionPaths = new List<SelectionPath>();
private SKPath? shapePath;
private string? _averageProfileContent;
private float[]?[]? _averageProfiles;
private RtPixelFloat referencePoint;
public void Parse(XmlNode item)
{
foreach (XmlNode child in item.ChildNodes!)
{
string childName = child.Name.ToLower();
if (childName.Equals("path"))
{
_selectionPaths.Add(new SelectionPath(child.InnerText));
}
else if (childName.Equals("average"))
{
_averageProfileContent = child.InnerText;
}
}
}

public void Save(XmlNode item)
{
foreach (SelectionPath selectionPath in _selectionPaths)
{
XmlParserHelper.AddElement(item, "path", selectionPath.Content ?? XmlPropertiesHelper.CreateArrayString(selectionPath.Array));
}

// Unparsed text is written back as read. Only profiles set in code are turned into an array
// string.
XmlParserHelper.AddElement(item, "average", _averageProfileContent ?? XmlPropertiesHelper.CreateArrayString(_averageProfiles));
}

public float[]? GetAverageProfile()
{
return GetAverageProfiles()?[0];
}

public RtFrame CreateRtFrameFromProfile()
{
// Needs profiles set or stored as text; text that was read but never parsed is parsed here.
BandNames bandNames = BandNames.FromIndex(GetAverageProfiles()![0]!.Length);
return CreateRtFrameFromProfile(bandNames);
}

public RtFrame CreateRtFrameFromProfile(BandNames bandNames)
{
var profile = GetAverageProfiles()![0]!;
RtFrame rtFrame = new RtFrame(new BlockLayout(new LineWidth(1), 1), new BandCount(profile.Length),
new LineWidth(1), bandNames);
for (int i = 0; i < profile.Length; i++)
{
rtFrame[(WavelengthIndex)i, PixelIndex.First] = profile[i];
}
return rtFrame;
}
/// <summary>
/// Get the mean or average on the average profiles calculated by a segmentation algorithm.
/// </summary>
/// <returns>The average profiles, or null if none are set.</returns>
public float[]?[]? GetAverageProfiles()
{
// The profile text is parsed lazily on first access and then cached; SetAverageProfiles drops the
// text so it cannot override profiles set later.
if (_averageProfiles == null && _averageProfileContent != null)
{
_averageProfiles = XmlPropertiesHelper.ParseFloatArray(_averageProfileContent);
}
return _averageProfiles;
}

public List<SelectionPath> Paths
{
get { return _selectionPaths; }
}

public void SetAverageProfile(float[] averageProfile)
{
SetAverageProfiles([averageProfile]);
}

public void SetAverageProfiles(float[]?[]? averageProfiles)
{
_averageProfiles = averageProfiles;
_averageProfileContent = null;
}

public void SetSelectionPath(int[][] selectionPath)
{
_selectionPaths.Clear();
_selectionPaths.Add(new SelectionPath(null, selectionPath));
}

public void SetPath(RtPathList paths)
{
_selectionPaths.Clear();
for (int i = 0; i < paths.Length; i++)
{
RtPath item = paths[i];
int[][] ints = new int[item.Length][];
for (int j = 0; j < item.Length; j++)
{
// The array was just created, so every slot is null and a new pair is always allocated.
ints[j] ??= new int[2];
ints[j][0] = item[j].X;
ints[j][1] = item[j].Y;
}
_selectionPaths.Add(new SelectionPath(null, ints));
}
}

public SKPath? GetOrCreateGraphicsPath()
{
// The path is cached after the first build. Changing the selection paths later does not rebuild it
// unless shapePath is reset, as CleanUp does.
if (shapePath != null || _selectionPaths.Count == 0)
{
return shapePath;
}

// EvenOdd fill makes an inner closed path cut a hole in the outer one, so a region with holes
// needs several selection paths.
var shapeBuilder = new SKPathBuilder {FillType = SKPathFillType.EvenOdd };
foreach (SelectionPath selectionPath in _selectionPaths)
{
AddPath(shapeBuilder, selectionPath);
}
shapePath = shapeBuilder.Snapshot();
// The reference point is only computed here, so ReferencePoint stays at its default until this
// method has built a path.
referencePoint = GetReferencePoint(shapePath);
return shapePath;
}

public static SKPath CreateGraphicsPath(SelectionPath path)
{
var shapeBuilder = new SKPathBuilder { FillType = SKPathFillType.EvenOdd };
AddPath(shapeBuilder, path);
return shapeBuilder.Snapshot();
}

private static void AddPath(SKPathBuilder builder, SelectionPath path)
{
int[][]? array = path?.GetOrCreateArray();

if (array == null || array.Length <= 0)
return;

int[][] array2 = array;
// Each point is an [x, y] pair; the first one starts the contour, and Close joins the last point
// back to it.
builder.MoveTo(array2[0][0], array2[0][1]);

for (int j = 1; j < array2.Length; j++)
{
builder.LineTo(array2[j][0], array2[j][1]);
}
builder.Close();
}

public static RtPixelFloat GetReferencePoint(SKPath shapePath)
{
if (shapePath.PointCount == 0)
{
return new RtPixelFloat(0, 0);
}

SKRect boundingBox = shapePath.Bounds;
// The box centre is tried first; for concave or ring shapes under EvenOdd fill it can fall outside
// the region, so further points are probed.
if (shapePath.Contains(boundingBox.MidX, boundingBox.MidY))
{
return new RtPixelFloat(boundingBox.MidX, boundingBox.MidY);
}

// Probes the centres of the four quadrants of the bounding box, row by row. For a box at (0,0)
// sized 100x40 the probes are (25,10), (75,10), (25,30) and (75,30).
float boxWidth = boundingBox.Width / 2;
float boxHeight = boundingBox.Height / 2;
float boxY = boundingBox.Top + boxHeight / 2;
for (int a = 0; a < 2; a++)
{
float boxX = boundingBox.Left + boxWidth / 2;
for (int b = 0; b < 2; b++)
{
if (shapePath.Contains(boxX, boxY))
{
return new RtPixelFloat(boxX, boxY);
}
boxX += boxWidth;
}
boxY += boxHeight;
}

SKPoint point = shapePath.GetPoint(shapePath.PointCount / 2);
// Fallback when neither the box centre nor any quadrant centre lies inside the path: a vertex
// halfway through the point list, which lies on the outline rather than strictly inside it.
return new RtPixelFloat(point.X, point.Y);
}

public RtPixelFloat ReferencePoint => referencePoint!;

public static IList<RtPixel> GetShapePixels(SKPath? shape)
{
if (shape == null)
{
return new List<RtPixel>();
}

SKRect boundingBox = shape.Bounds;
List<RtPixel> pixels = new List<RtPixel>();
SKPaint paint = new SKPaint();

paint.Style = SKPaintStyle.Fill;
paint.Color = SKColors.White;

// Width and height are truncated to int, so a path thinner than one pixel gives an empty result.
using (SKBitmap bitmap = new SKBitmap((int)boundingBox.Width, (int)boundingBox.Height, false))
{
using (SKCanvas canvas = new SKCanvas(bitmap))
{
// Shifting the canvas by the box origin maps the path's top-left to bitmap pixel (0,0); minX and
// minY add it back to give image coordinates.
canvas.Translate(-boundingBox.Left, -boundingBox.Top);
canvas.DrawPath(shape, paint);

int minX = (int)boundingBox.Left;
int minY = (int)boundingBox.Top;
for (int x = 0; x < (int)boundingBox.Width; x++)
{
for (int y = 0; y < (int)boundingBox.Height; y++)
{
// Only fully opaque pixels count, so anti-aliased edge pixels with partial alpha are left out.
if (bitmap.GetPixel(x, y).Alpha == 255)
{
pixels.Add(new RtPixel(minX + x, minY + y));
}
}
}
return pixels;
}
}
}

public bool Contains(SamplePath other)
{
// Both paths are built first; building the other path also sets its reference point, which is read
// next.
SKPath? thisPath = GetOrCreateGraphicsPath();
SKPath? otherPath = other.GetOrCreateGraphicsPath();
if (thisPath != null && otherPath != null)
{
// Containment is decided by a single point of the other path, not by comparing whole shapes, so a
// partly overlapping path can still count as contained.
RtPixelFloat referencePoint = other.ReferencePoint;
return thisPath.Contains(referencePoint.X, referencePoint.Y);
}
return false;
}

public void CleanUp()
{
shapePath = null;
_selectionPaths.Clear();
// The profile text is kept, so GetAverageProfiles can parse the profiles again after cleanup.
_averageProfiles = null;
}

public class SelectionPath
{
public string? Content;
public int[][]? Array;
public SelectionPath(string? content, int[][]? array = null)
{
Content = content;
Array = array;
}
public int[][]? GetOrCreateArray()
{
if (Array == null && Content != null)
{
Array = XmlPropertiesHelper.ParseIntArray(Content);
}
return Array;
}
}
}
}
