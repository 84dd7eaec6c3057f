/*
 * Loads a real-time workflow from a "breezeapi" XML file, writes it back, and turns it into the
 * `Workflow` summary and runtime objects used during measurement. The XML constructor reads the
 * root's settings, comments, identifiers, variables, graph and analyse elements. It then reduces
 * analysis bands, syncs category factors with extra classes from the graph, and resolves the
 * segmentation level. `Save` writes the same element names in a fixed order, so the load and save
 * names must stay matched. `ToWorkflow` walks the analysis tree to build a `GraphNode` tree and a
 * de-duplicated analysis list. `SampleDetectionSegmentation` collects per-thread clones of
 * real-time segmentations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Entry.Workflows;
using Newtonsoft.Json;
using NLog;
using Jallavia.Breeze.Client.Core;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using static Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.IntensitySegmentation;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using static Jallavia.Breeze.Api.Entry.Samples.PredictionObject;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;
using System.Linq;

namespace Jallavia.Breeze.Api.Entry.Workflows
{
	public class RtWorkflow : DataEntry, MasterCache.IMasterCacheInterface
	{
		/// <summary>
		/// Histogram stretch settings as an immutable record; each Update method returns a modified
		/// copy made with `with` and leaves the original unchanged.
		/// </summary>
		public record ImageHistogram(double Percentage = 0.01, int BucketSize = 10000, bool NormalizeMin = true,
			bool StretchAll = true, string? Range = null, bool Enable = true, int MinNumberOfBands = 10)
		{
			public void Save(XmlElement node)
			{
				var me = XmlParserHelper.AddElement(node, "imageHistogram", Percentage);
				XmlParserHelper.SetAttribute(me, "bucketSize", BucketSize);
				XmlParserHelper.SetAttribute(me, "normalizeMin", NormalizeMin);
				// The attribute name "strechAll" is also the one the XML constructor reads, so
				// renaming it here alone would break round-tripping.
				XmlParserHelper.SetAttribute(me, "strechAll", StretchAll);
				XmlParserHelper.SetAttribute(me, "range", Range);
				XmlParserHelper.SetAttribute(me, "enable", Enable);
				XmlParserHelper.SetAttribute(me, "minBands", MinNumberOfBands);
			}

			/// <summary>
			/// With a camera, NormalizeMin comes from the camera and Enable is true only when
			/// ImageHeight reaches MinNumberOfBands (for example 8 &lt; 10 disables it); a null
			/// camera returns this instance unchanged.
			/// </summary>
			public ImageHistogram UpdateWithCamera(ICamera? camera)
			{
				if (camera is not null)
				{
					return this with
					{
						NormalizeMin = camera.NormalizeMin,
						Enable = camera.ImageHeight >= MinNumberOfBands
					};
				}

				return this;
			}

			/// <summary>
			/// X-ray data always forces NormalizeMin to false; otherwise the current value is kept.
			/// </summary>
			public ImageHistogram Update(bool xRayData)
			{
				return this with { NormalizeMin = !xRayData && NormalizeMin };
			}

			public ImageHistogram Update(RawHeader header)
			{
				return Update(header.BandCount);
			}

			/// <summary>
			/// Enables the histogram only when the band count reaches MinNumberOfBands; 12 bands
			/// with the default of 10 enables it, 9 disables it.
			/// </summary>
			public ImageHistogram Update(BandCount bandCount)
			{
				return this with { Enable = bandCount.Value >= MinNumberOfBands };
			}

			/// <summary>
			/// Parses Range as semicolon-separated numbers, each scaled by factor: "0.2;0.8" with
			/// factor 100 gives [20, 80]. Without a range it returns [0, factor].
			/// </summary>
			public float[] GetRange(float factor = 1)
			{
				if (!string.IsNullOrEmpty(Range))
				{
					var splits = Range.Split(";");
					var ret = new float[splits.Length];
					for (int i = 0; i < splits.Length; i++)
					{
						ret[i] = splits[i].ToNumberFloat() * factor;
					}

					return ret;
				}
				else
				{
					return [0, factor];
				}
			}
		};


		/// <summary>
		/// A named numeric value with a unit, loaded from "mandatoryFields" and saved back as a
		/// "field" element carrying name and unit attributes.
		/// </summary>
		public record MandatoryField(string Name, float Value, string Unit)
		{
			public void Save(XmlElement node)
			{
				var me = XmlParserHelper.AddElement(node, "field", Value);
				me.SetAttribute("name", Name);
				me.SetAttribute("unit", Unit);
			}
		}

		/// <summary>
		/// The color scale to use when visualizing the image.
		/// </summary>
		public record ColorScaleSetup(string Name, bool Reverse);

		/// <summary>
		/// The conversion to use when converting reference images to a specific value.
		/// </summary>
		public enum ReferenceConvertTo
		{
			None,
			Radiance,
			Reflectance,
			Absorbance
		}

		/// <summary>
		/// Compares with EqualsIgnoreCase, so "Reflectance" and "REFLECTANCE" both match. "raw" is
		/// accepted as another name for None, and null or an unrecognised string falls back to
		/// defaultValue, which is Absorbance unless given.
		/// </summary>
		public static ReferenceConvertTo ParseConvertTo(string value,
			ReferenceConvertTo defaultValue = ReferenceConvertTo.Absorbance)
		{
			if (value is null)
			{
				return defaultValue;
			}

			if (value.EqualsIgnoreCase("none") || value.EqualsIgnoreCase("raw"))
			{
				return ReferenceConvertTo.None;
			}

			if (value.EqualsIgnoreCase("radiance"))
			{
				return ReferenceConvertTo.Radiance;
			}

			if (value.EqualsIgnoreCase("reflectance"))
			{
				return ReferenceConvertTo.Reflectance;
			}

			if (value.EqualsIgnoreCase("absorbance"))
			{
				return ReferenceConvertTo.Absorbance;
			}

			return defaultValue;
		}

		public EntryData EntryData { get; }

		/// <summary>
		/// After the XML constructor, both lists hold only this workflow.
		/// </summary>
		private readonly RtWorkflowList _studyList = new RtWorkflowList();
		private readonly RtWorkflowList _workflowList = new RtWorkflowList();
		private readonly AnalyseList _analyseList;
		private readonly FactorHolder _factorHolder = new FactorHolder();
		public IdentifierList Identifiers = new IdentifierList();
		public readonly CommentList CommentList = new CommentList();
		private readonly List<MandatoryField> _fields = [];
		/// <summary>
		/// Read from the "parallelMeasurementSegmentation" setting and chooses the strategy in
		/// GetMeasurementStrategy.
		/// </summary>
		private readonly bool _parallelMeasurementIdentification;
		private readonly Group.GroupManager _groupManager = new Group.GroupManager();


		public ColorScaleSetup ColorScale { get; } = new ColorScaleSetup("Jet", false);

		/// <summary>
		/// Max lines if using a buffer for  work flows that are not using the Object to pixels pipe line.
		/// <see cref="MaxHeight"/> for maximum height if using a buffer.
		/// </summary>
		public virtual int MaxLines { get; } = 10000;

		public virtual int MinPixels { get; } = 1;
		public string ProjectId { get; } = "";
		public string Description { get; } = "";

		public DateTime LastModified { get; } = DateTime.Now;

		public ImageHistogram Histogram { get; set; } = new();

		public float MaxSignalForReferences { get; set; } = 10.0f;

		public PredictionObjectEventSettings PredObjectEventSettings { get; set; } = new(true, false);

		public ReferenceConvertTo ConvertTo { get; set; } = ReferenceConvertTo.Absorbance;

		public Visualization Visualization { get; set; } = new();

		public int MaxSaturatedBand { get; internal set; } = 5;

		public string DefaultUnit { get; } = "mm";

		public bool ApplyValueCorrection { get; set; } = true;

		/// <summary>
		/// Builds an empty workflow whose graph has only a NoneEvaluate root. XmlFile and EntryData
		/// stay unset, so WorkspacePath returns null.
		/// </summary>
		public RtWorkflow()
		{
			_analyseList = new AnalyseList(this);
			AnalyseTree = new AnalyseTree
			{
				Root = FunctionHelper.CreateNew(new NoneEvaluate.Function())!
			};
			PredictionMode = new RtPredictionMode(RtPredictionModeType.Normal);
		}

		/// <summary>
		/// lineWidth becomes MaxWidth; LastModified is taken from the file's write time instead of
		/// the current time.
		/// </summary>
		public RtWorkflow(string xmlFile, int lineWidth = 100)
		{
			_analyseList = new AnalyseList(this);
			XmlFile = xmlFile;
			MaxWidth = lineWidth;
			LastModified = File.GetLastWriteTime(XmlFile);
			// The root element must be "breezeapi"; PredictionMode is set to Normal first so that
			// a later "predictionMode" setting can replace it.
			var rootNode = XmlParserHelper.ParseXmlRoot(XmlParserHelper.ParseXmlNodeListFromFile(xmlFile), "breezeapi");
			PredictionMode = new RtPredictionMode(RtPredictionModeType.Normal);
			MasterCache.Instance.SetMasterCacheInterface(this);


			EntryData = new EntryData(rootNode, rootNode.Attributes?["name"].Value);
			// A "Build-" prefix is stripped before parsing. A file version newer than the runtime
			// logs a warning, an older one only a debug message, and an equal one logs nothing.
			var fileSourceVersion = new Version(EntryData.SourceVersion?.Replace("Build-", "") ?? EntryData.SourceVersion);
			var currentVersion = BreezeRuntimeUtil.GetVersion();
			if (fileSourceVersion  > currentVersion) {
				Logger.Warn($"Workflow {EntryData.Name} XML source version {fileSourceVersion} is newer than the Runtime version. This can cause compatibility issues.");
			} else if(fileSourceVersion < currentVersion) {
				Logger.Debug($"Workflow {EntryData.Name} XML source version {fileSourceVersion} is older than the Runtime version, or from a different build.");
			}
			
			// Stays -1 unless a "segmentationLevel" setting is present; it is resolved only after
			// the graph element has been parsed, since GetBaseNode needs the AnalyseTree.
			int level = -1;
			foreach (XmlNode node in rootNode.ChildNodes)
			{
				if (node.Name.EqualsIgnoreCase("settings"))
				{
					// Setting names match without regard to case and unknown ones are ignored. A
					// repeated scalar setting overwrites the earlier value, while
					// "mandatoryFields" entries accumulate.
					foreach (XmlNode child in node.ChildNodes)
					{
						if (child.Name.EqualsIgnoreCase("maxlines"))
						{
							MaxLines = child.InnerText.ToNumberInt();
						}
						else if (child.Name.EqualsIgnoreCase("minPixels"))
						{
							MinPixels = child.InnerText.ToNumberInt();
						}
						else if (child.Name.EqualsIgnoreCase("parallelMeasurementSegmentation"))
						{
							// bool.Parse accepts only "true" or "false" (any case, surrounding
							// whitespace allowed) and throws on anything else, which aborts
							// loading the workflow.
							_parallelMeasurementIdentification = bool.Parse(child.InnerText);
						}
						else if (child.Name.EqualsIgnoreCase("segmentationLevel"))
						{
							level = child.InnerText.ToNumberInt();
						}
						else if (child.Name.EqualsIgnoreCase("studyId") || child.Name.EqualsIgnoreCase("projectId"))
						{
							ProjectId = child.InnerText;
						}
						else if (child.Name.EqualsIgnoreCase("description"))
						{
							Description = child.InnerText;
						}
						else if (child.Name.EqualsIgnoreCase("applyValueCorrection"))
						{
							ApplyValueCorrection = bool.Parse(child.InnerText);
						}
						else if (child.Name.EqualsIgnoreCase("readSampleAverageFromDisk"))
						{
							ReadSampleAverageFromDisk = bool.Parse(child.InnerText);
							if (ReadSampleAverageFromDisk)
							{
								Logger.Info("ReadSampleAverageFromDisk is enabled");
							}
						}
						else if (child.Name.EqualsIgnoreCase("defaultUnit"))
						{
							DefaultUnit = child.InnerText;
						}
						else if (child.Name.EqualsIgnoreCase("colorScale"))
						{
							ColorScale = new ColorScaleSetup(child.InnerText, XmlParserHelper.GetBoolAttribute(child, "reverse", false));
						}
						else if (child.Name.EqualsIgnoreCase("predictionMode"))
						{
							PredictionMode = new RtPredictionMode(child);
						}
						else if (child.Name.EqualsIgnoreCase("reduceBand"))
						{
							ReduceBand = int.Parse(child.InnerText);
						}
						else if (child.Name.EqualsIgnoreCase("imageHistogram"))
						{
							// The element text is the percentage and the attributes carry the
							// other values; missing attributes get the same defaults as the
							// record's parameters.
							Histogram = new ImageHistogram(Percentage: child.InnerText.ToNumber(),
								BucketSize: XmlParserHelper.GetIntAttribute(child, "bucketSize", 10000),
								NormalizeMin: XmlParserHelper.GetBoolAttribute(child, "normalizeMin", true),
								StretchAll: XmlParserHelper.GetBoolAttribute(child, "strechAll", true),
								Range: XmlParserHelper.GetAttribute(child, "range"),
								Enable: XmlParserHelper.GetBoolAttribute(child, "enable", true),
								MinNumberOfBands: XmlParserHelper.GetIntAttribute(child, "minBands", 10));
						}
						else if (child.Name.EqualsIgnoreCase("maxSignalForReferences"))
						{
							MaxSignalForReferences = child.InnerText.ToNumberFloat();
						}
						else if (child.Name.EqualsIgnoreCase("includeChildObjects"))
						{
							// Only the child-object flag comes from the file; the first setting is
							// always true.
							PredObjectEventSettings = new(true, bool.Parse(child.InnerText));
						}
						else if (child.Name.EqualsIgnoreCase("mandatoryFields"))
						{
							foreach (XmlNode fieldNode in child.ChildNodes)
							{
								_fields.Add(new MandatoryField(XmlParserHelper.GetAttribute(fieldNode, "name"),
									fieldNode.InnerText.ToNumberFloat(), XmlParserHelper.GetAttribute(fieldNode, "unit")));
							}
						}
						else if (child.Name.EqualsIgnoreCase("referenceConvertTo"))
						{
							ConvertTo = ParseConvertTo(child.InnerText);
							// The attribute is optional and defaults to the current
							// MaxSaturatedBand, 5.
							MaxSaturatedBand = XmlParserHelper.GetIntAttribute(child, "maxSaturatedBand", MaxSaturatedBand);
						}
						else if (child.Name.EqualsIgnoreCase("strayLightValues"))
						{
							StrayLightManager = new StrayLightManager(child);
						}
						else if (child.Name.EqualsIgnoreCase("visualization"))
						{
							Visualization = new Visualization
							{
								Direction = XmlParserHelper.GetAttribute(child, "direction", "vertical")!,
								HorizontalDirection = XmlParserHelper.GetAttribute(child, "horizontalDirection", "right")!,
								VerticalDirection = XmlParserHelper.GetAttribute(child, "verticalDirection", "up")!
							};
						}
						else if (child.Name.EqualsIgnoreCase("thumbnail"))
						{
							Thumbnail = child.InnerText;
						}
						else if (child.Name.EqualsIgnoreCase("compressReferences"))
						{
							UseCompressedReferences = bool.Parse(child.InnerText);
						}
					}
				}
				else if (node.Name.EqualsIgnoreCase("comments"))
				{
					CommentList.ParseComments(node);
				}
				else if (node.Name.EqualsIgnoreCase("identifiers"))
				{
					Identifiers.ParseIdentifiers(node);
				}
				else if (node.Name.EqualsIgnoreCase("variables"))
				{
					_factorHolder.ParseVariables(node);
				}
				else if (node.Name.EqualsIgnoreCase("graph"))
				{
					AnalyseTree = new AnalyseTree(node);
				}
				else if (node.Name.EqualsIgnoreCase("analyse"))
				{
					_analyseList.Add(new Analyse(node));
				}
			}

			// ReduceBand is 0 when the setting is absent, so band reduction only runs for factors
			// above 1. It runs after the loop because analyse elements can follow the settings
			// element.
			if (ReduceBand > 1)
			{
				Logger.Info($"Reducing models with factor {ReduceBand}");
				foreach (var analyse in _analyseList)
				{
					analyse.ReduceBand(ReduceBand);
				}
			}

			// Extra classes are taken from the descriptor functions in the parsed graph, so this
			// must run after AnalyseTree is set.
			_analyseList.SyncCategoryFactors(GetExtraCategories());
			_studyList.Add(this);
			_workflowList.Add(this);

			// If no base node is found, SegmentationLevel, SegmentationName and SegmentationId
			// keep their defaults. A base node that is not a SegmentationNode gets an empty
			// SegmentationId.
			var newLevel = AnalyseTree.GetBaseNode(level);
			if (newLevel != null)
			{
				SegmentationLevel = SegmentationNode.GetSegmentationLevel(newLevel);
				SegmentationName = newLevel.AliasOrNodeString;
				if (newLevel is SegmentationNode segNode)
				{
					SegmentationId = segNode.Id;
				}
				else
				{
					SegmentationId = "";
				}
			}
		}

		/// <summary>
		/// Project save to a xml file
		/// </summary>
		/// <param name="filePath">The file to save to. When  null it will save the opened file</param>
		public void Save(string? filePath = null)
		{
			// Defaults to the file the workflow was loaded from; the target directory is created
			// before writing.
			var path = filePath ?? XmlFile;

			XmlDocument doc = new();
			var root = XmlParserHelper.AddRoot("breezeapi", doc);
			EntryData.WriteXmlAttributes(root, "BreezeApi");
			var settings = XmlParserHelper.AddElement(root, "settings");
			XmlParserHelper.AddElement(settings, "maxlines", MaxLines);
			XmlParserHelper.AddElement(settings, "minPixels", MinPixels);
			// ReduceBand is not written here, and stray-light values are written only when a
			// StrayLightManager exists.
			XmlParserHelper.AddElement(settings, "parallelMeasurementSegmentation", _parallelMeasurementIdentification.ToString());
			XmlParserHelper.AddElement(settings, "segmentationLevel", SegmentationLevel);
			XmlParserHelper.AddElement(settings, "studyId", ProjectId);
			XmlParserHelper.AddElement(settings, "description", Description);
			XmlParserHelper.AddElement(settings, "applyValueCorrection", ApplyValueCorrection.ToString());
			XmlParserHelper.AddElement(settings, "readSampleAverageFromDisk", ReadSampleAverageFromDisk.ToString());
			XmlParserHelper.AddElement(settings, "defaultUnit", DefaultUnit);
			var colorScaleStringElement = XmlParserHelper.AddElement(settings, "colorScale", ColorScale.Name);
			XmlParserHelper.SetAttribute(colorScaleStringElement, "reverse", ColorScale.Reverse.ToString().ToLower());
			Histogram.Save(settings);
			XmlParserHelper.AddElement(settings, "maxSignalForReferences", MaxSignalForReferences);
			// Only IncludeChildObject is saved; on load the other prediction-object setting is
			// always true.
			XmlParserHelper.AddElement(settings, "includeChildObjects", PredObjectEventSettings.IncludeChildObject.ToString());
			var convertToElement = XmlParserHelper.AddElement(settings, "referenceConvertTo", ConvertTo.ToString());
			XmlParserHelper.SetAttribute(convertToElement, "maxSaturatedBand", MaxSaturatedBand);
			if (Thumbnail is not null)
			{
				XmlParserHelper.AddElement(settings, "thumbnail", Thumbnail);
			}
			XmlParserHelper.AddElement(settings, "compressReferences", UseCompressedReferences.ToString());
			StrayLightManager?.Save(settings);

			if (_fields.Count > 0)
			{
				var fieldElement = XmlParserHelper.AddElement(settings, "mandatoryFields");
				foreach (var field in _fields)
				{
					field.Save(fieldElement);
				}
			}

			PredictionMode.Save(settings);
			Visualization.Save(settings);
			CommentList.AddComments(root);
			Identifiers.AddIdentifiers(root);
			FactorHolder.AddVariableDef(root, true);
			AnalyseTree.Save(root);
			// Analyses are written after the graph, in list order, as root-level "analyse"
			// elements, matching what the XML constructor reads.
			foreach (var analyse in _analyseList.List!)
			{
				analyse.Save(root);
			}

			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			XmlParserHelper.Save(path, doc);
		}

		public List<MandatoryField> Fields => _fields;

		/// <summary>
		/// Returns the first field whose name matches exactly and case-sensitively, or null if none
		/// does.
		/// </summary>
		public MandatoryField? GetFieldValue(string name)
		{
			foreach (var field in _fields)
			{
				if (field.Name.Equals(name))
				{
					return field;
				}
			}

			return null;
		}

		public RtPredictionMode PredictionMode { get; set; }

		public AnalyseTree AnalyseTree { get; }

		public virtual RtWorkflowList StudyList => _studyList;

		public virtual AnalyseList AnalyseList => _analyseList;

		public bool HasSegmentation => AnalyseTree.Root.HasSegmentation;

		/// <summary>
		/// A fixed value of 1, separate from the configurable per-instance MaxSignalForReferences,
		/// which defaults to 10.
		/// </summary>
		public static float MaxSignalReference => 1;

		/// <summary>
		/// The parallel strategy also gets the camera id and the crop flag; the plain strategy uses
		/// only MinPixels.
		/// </summary>
		public IMeasurementStrategy GetMeasurementStrategy(WorkflowInfo workflowInfo, bool cropImage = false)
		{
			if (_parallelMeasurementIdentification)
			{
				return new ByObjectParallelIdentificationMeasurementStrategy(workflowInfo.CameraId, MinPixels, cropImage);
			}

			return new ByObjectIdentificationMeasurementStrategy(MinPixels);
		}

		/// <summary>
		/// Uses the resolved SegmentationLevel, so it is only meaningful after the constructor has
		/// set it.
		/// </summary>
		public List<DescriptorTreeNode> GetDescriptorNodes()
		{
			return AnalyseTree.GetDescriptorNodes(SegmentationLevel, PredObjectEventSettings.IncludeChildObject);
		}

		public int SegmentationLevel { get; set; }
		public string SegmentationName { get; set; }
		public string SegmentationId { get; set; }
		public int MaxWidth { get; set; }
		public string XmlFile { get; }

		public WorkspacePath? WorkspacePath
		{
			get
			{
				if (!string.IsNullOrEmpty(XmlFile))
				{
					// Goes three levels up from the XML file: for /ws/a/b/flow.xml, GetParent
					// gives /ws/a/b, and the two Parent steps reach /ws as the workspace root.
					var parent = Directory.GetParent(XmlFile)!.Parent!.Parent!.FullName;
					if (parent != null)
					{
						return new WorkspacePath(parent);
					}
				}

				return null;
			}
		}

		/// <summary>
		/// With the object-to-pixels pipeline the height is twice its BufferSize (a buffer of 500
		/// gives 1000); otherwise it is MaxLines, 10000 by default.
		/// </summary>
		public int MaxHeight()
		{
			return PredictionMode.Setup is RtPredictionMode.ObjectToPixelsPipelineSetup objectToPixels
				? objectToPixels.BufferSize * 2
				: MaxLines;
		}

		/// <summary>
		/// The graph DTO is built alongside the analysis list by AddAnalysisRecursively.
		/// Descriptors come from GetDescriptorNodes and so respect the segmentation level and
		/// child-object setting.
		/// </summary>
		public Workflow ToWorkflow()
		{
			var workflow = new Workflow
			{
				Name = EntryData.Name,
				Id = EntryData.Uid,
				SegmentationName = SegmentationName,
				SegmentationId = SegmentationId,
				Description = Description,
				CreatedTime = EntryData.CreatedDate,
				CreatedBy = EntryData.CreatedBy,
				RtPredictionModeType = PredictionMode.Mode,
				Descriptors = new List<Workflow.Descriptor>(),
				Analyses = new List<Workflow.Analysis>(),
				AnalyseTree = CreateGraphNode(AnalyseTree.Root),
				Visualization = Visualization,
				Thumbnail = Thumbnail
			};
			AddAnalysisRecursively(workflow, AnalyseTree.Root, workflow.AnalyseTree);

			foreach (var node in GetDescriptorNodes())
			{
				workflow.Descriptors.Add(new Workflow.Descriptor
				{
					Name = node.AliasOrNodeString,
					Id = node.Id,
					AnalysisId = node.AnalyseUidForHandler,
					FactorId = node.FactorUid,
					Result = node.Function.HasResult(node.Index),
					Thumbnail = node.Function.HasThumbnail(node.Index)
				});
			}

			return workflow;
		}


		/// <summary>
		/// Segmentation nodes add their analysis as a sample with pixel usage. Descriptor nodes add
		/// theirs only when the function asks for output, counting pixel usage from CalculatePixel.
		/// A descriptor whose children include a hierarchy-classification descriptor ends the walk,
		/// so its subtree is missing from both the graph and the analysis list.
		/// </summary>
		private static void AddAnalysisRecursively(Workflow workflow, FunctionTreeNode node, GraphNode gNode)
		{
			//Is Segmentation node
			if (node is SegmentationNode segmentation)
			{
				if (segmentation.Analyse != null)
				{
					AddAnalysis(workflow, segmentation.Analyse, true, true);
				}
			}
			else if (node is DescriptorTreeNode { Analyse: not null, Function.AddAnalysisToOutput: true } descriptorNode)
			{
				AddAnalysis(workflow, descriptorNode.Analyse!, false, descriptorNode.Function.CalculatePixel);
				if (CheckHierarchy(descriptorNode))
				{
					return;
				}
			}

			foreach (var child in node.ChildList)
			{
				GraphNode childNode = CreateGraphNode(child);
				gNode.Nodes.Add(childNode);
				AddAnalysisRecursively(workflow, child, childNode);
			}
		}

		/// <summary>
		/// Copies the function name, alias, id and descriptor index. Parameters use their ValueStr,
		/// except intensity expressions, which store the expression text instead.
		/// </summary>
		private static GraphNode CreateGraphNode(FunctionTreeNode node)
		{
			var function = node.Function;
			var gNode = new GraphNode
			{
				Name = function.Name,
				Alias = node.Alias
			};
			if (node is FunctionTreeNodeWithId idNode)
				gNode.Id = idNode.Id;
			if (node is DescriptorTreeNode descriptorNode)
				gNode.Index = descriptorNode.Index;


			foreach (var p in function.ParameterList)
			{
				var param = new NodeParam
				{
					Name = p.Name,
					Value = p.ValueStr
				};
				switch (p)
				{
					case IntensityExpressionParameter:
						param.Value = ((IntensityExpressionParameter)p).Expression.GetExpression;
						break;
				}

				gNode.Params.Add(param);
			}

			return gNode;
		}

		private static bool CheckHierarchy(DescriptorTreeNode node)
		{
			return node.ChildList.Any(child => child is DescriptorTreeNode { HieararchyClassificationDescriptor: true });
		}

		/// <summary>
		/// Analyses are de-duplicated by Uid. A repeat only increments PixelLineUsage when pixel is
		/// true, and the sample flag from the first occurrence is kept. For example, an analysis
		/// used by a segmentation node and then by a pixel descriptor ends with usage 2.
		/// </summary>
		private static void AddAnalysis(Workflow workflow, Analyse analyse, bool segmentation, bool pixel)
		{
			var analysis = GetAnalyses(workflow.Analyses, analyse.Uid);
			if (analysis != null)
			{
				if (pixel)
					analysis.PixelLineUsage++;
				return;
			}

			var newAnalysis = new Workflow.Analysis
			{
				Id = analyse.Uid,
				Index = analyse.Index,
				Name = analyse.Name,
				IsSample = segmentation,
				Method = analyse.Method.ToString(),
				PixelLineUsage = pixel ? 1 : 0
			};

			// Properties and Categories are only assigned when the analysis has such factors.
			if (analyse.PropertyFactors.List.Any())
			{
				newAnalysis.Properties = new List<Workflow.Analysis.Property>();
				newAnalysis.Properties.AddRange(analyse.PropertyFactors.List.Select(factor => new Workflow.Analysis.Property
				{
					Id = factor.Uid,
					Name = factor.Name,
					Min = factor.Min,
					Max = factor.Max
				}));
			}

			if (analyse.CategoryFactors.List.Any())
			{
				newAnalysis.Categories = new List<Workflow.Analysis.Category>();
				foreach (var category in analyse.CategoryFactors.List)
				{
					var c = new Workflow.Analysis.Category()
					{
						Id = category.Uid,
						Name = category.Name,
						IsSample = segmentation,
						Classes = new List<Workflow.Analysis.Category.Class>()
					};
					foreach (var cat in category.ToGroupedClasses().AllClasses())
					{
						// ValueIdx is cast to byte, so only its low eight bits are kept in Index.
						c.Classes.Add(new Workflow.Analysis.Category.Class
						{
							Name = cat.Name,
							Index = (byte)cat.ValueIdx,
							Color = cat.HexColor
						});
					}

					newAnalysis.Categories.Add(c);
				}
			}

			workflow.Analyses.Add(newAnalysis);
		}

		/// <summary>
		/// Linear search with exact, case-sensitive Uid comparison; returns null when the analysis
		/// has not been added yet.
		/// </summary>
		private static Workflow.Analysis? GetAnalyses(List<Workflow.Analysis> analyses, string id)
		{
			foreach (var analysis in analyses)
			{
				if (analysis.Id.Equals(id))
				{
					return analysis;
				}
			}

			return null;
		}

		public override string Name => EntryData.Name;

		public override string Uid => EntryData.Uid;

		public virtual FactorHolder FactorHolder => _factorHolder;

		public virtual CategoryList CategoryFactors => _factorHolder.CategoryFactors;

		public virtual PropertyList PropertyFactors => _factorHolder.PropertyFactors;
		public int ReduceBand { get; }
		public StrayLightManager? StrayLightManager { get; }

		/// <summary>
		/// True if there is at least one property factor, category factor or identifier.
		/// </summary>
		public bool HasReferenceValues => PropertyFactors.Count > 0 || CategoryFactors.Count > 0 || Identifiers.Count > 0;

		public string? Thumbnail { get; set; }

		public bool UseCompressedReferences { get; set; }

		public bool ReadSampleAverageFromDisk { get; set; }

		/// <summary>
		/// Callers about to segment should call this first; it throws when sample averages are
		/// configured to be read from disk.
		/// </summary>
		public void EnsureSampleAverageSupportedForSegmentation()
		{
			if (ReadSampleAverageFromDisk)
			{
				throw new Exception(
					"Segmentation requires in-memory sample averages. Go to Settings -> Runtime and set 'Apply changes sample average source' to 'In memory calculation'.");
			}
		}

		/// <summary>
		/// Collects the extra category, if any, from each descriptor function in the whole tree for
		/// SyncCategoryFactors.
		/// </summary>
		private List<CategoryFactor> GetExtraCategories()
		{
			var list = new List<CategoryFactor>();
			foreach (var descriptor in AnalyseTree.Root.GetDescriptorNodes(true, true))
			{
				var extraClasses = descriptor.Function.GetExtraClasses();
				if (extraClasses != null)
				{
					list.Add(extraClasses);
				}
			}

			return list;
		}

		/// <summary>
		/// Searches the tree in workflowInfo, not this workflow's own tree. No match gives null,
		/// one match is returned directly, and several are wrapped in a
		/// RealtimeSampleDetectionList.
		/// </summary>
		public virtual IRealtimeSampleDetectionSegmentation? SampleDetectionSegmentation(WorkflowInfo workflowInfo)
		{
			var list = new List<IRealtimeSampleDetectionSegmentation>();
			PopulateSampleDetectionSegmentation(workflowInfo, workflowInfo.AnalyseTree.Root, list);
			if (list.Count == 0)
			{
				return null;
			}

			if (list.Count == 1)
			{
				return list[0];
			}

			return new RealtimeSampleDetectionList(list);
		}

		/// <summary>
		/// Only segmentation children are examined, and non-segmentation children are not descended
		/// into. Camera segmentations that do not support workflowInfo are skipped with their
		/// subtree. Real-time capable functions add a fresh clone and stop there; other
		/// segmentations are searched further through their default port.
		/// </summary>
		private static IRealtimeSampleDetectionSegmentation? PopulateSampleDetectionSegmentation(WorkflowInfo workflowInfo,
			FunctionTreeNode node, List<IRealtimeSampleDetectionSegmentation> list)
		{
			foreach (var child in node.ChildList)
			{
				if (child is SegmentationNode child2)
				{
					if (child2.Function is not CameraSegmentation cameraSegmentation || cameraSegmentation.Support(workflowInfo))
					{
						if ((AbstractSegmentation)child2.Function is IRealtimeSampleDetectionSegmentation realtimeSegmentation)
						{
							list.Add(realtimeSegmentation.CreateCloneForThreadSafety(workflowInfo, child2));
						}
						else
						{
							var childSegmentation = PopulateSampleDetectionSegmentation(workflowInfo, child2.GetDefaultPort(), list);
							if (childSegmentation != null)
							{
								return childSegmentation;
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Group lookups are delegated to the shared group manager owned by this workflow.
		/// </summary>
		public Group GetGroup(Measurement measurement)
		{
			return _groupManager.Get(measurement);
		}

		public List<Group> GetGroups(List<Measurement> measurements)
		{
			return _groupManager.Get(measurements);
		}

		// ReSharper disable once InconsistentNaming
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
	}
}
