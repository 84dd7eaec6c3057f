/*
 * Builds the runtime model holders for a predictor from its workflow's analysis tree and
 * initialises every enabled node's function. The constructor either adopts the tree (cloned or as
 * is) or installs an empty default tree, then walks the tree depth-first. During the walk,
 * segmentation and descriptor nodes that carry an analysis get a model holder; a holder already in
 * the list for an equal analysis is reused. The holder in effect is handed down to child nodes. A
 * stack of the open segmentation ancestors goes into each new holder's segmentation list, and a
 * concrete holder type is chosen from the analysis's model method. A separate public entry builds
 * object-level holders with hierarchical classification sub-holders attached.
 */
using System;
using System.Collections.Generic;
using NLog;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Action;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using static Jallavia.Breeze.Api.RealTime.Descriptor.Parameter.TransformationParameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.RealTime
{
    /// <summary>
    /// The holder list is filled only inside the constructor; Holders returns that same list
    /// instance, so HasModels reflects any later changes a caller makes through it.
    /// </summary>
    public class RtWorkflowHelper
    {
        /// <summary>
        /// Used only to record unexpected exceptions during the tree walk before they are wrapped
        /// as coded errors.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Top-level holders in tree order: segmentation holders and pixel-level model holders;
        /// holders attached as hierarchical sub-holders of another holder are not placed here.
        /// </summary>
        private readonly List<RtModuleHolder> _rtHolderList = new List<RtModuleHolder>();

        public RtWorkflowHelper(IBreezeProgress pManager, RtFramePredictor predictor)
        {
            // Workflow may be null, in which case the tree is null and the else branch installs a
            // default tree.
            AnalyseTree analyseTree = predictor.Workflow?.AnalyseTree;
            if (analyseTree != null && predictor.WorkflowInfo.UseAnalyseTree)
            {
                // With CloneAnalyseTree set, the predictor and WorkflowInfo refer to a separate
                // copy instead of the workflow's own tree instance.
                AnalyseTree tree = predictor.WorkflowInfo.CloneAnalyseTree
                    ? analyseTree.Clone(true)
                    : analyseTree;
                // Both references are set to the same tree so WorkflowInfo and the predictor stay
                // in agreement.
                predictor.WorkflowInfo.AnalyseTree = tree;
                predictor.AnalyseTree = tree;
                // Checked after the tree is assigned but before any node is initialised, because
                // holders are created with the predictor's line width.
                if (predictor.LineWidth.Value == 0)
                {
                    throw new Exception($"FileReader has no data.\nSetup FileReader in settings before continue");
                }

                pManager.InfoText = "Loading Workflow";
                // The maximum is the supported-node count, matching the single IncStep(1) that
                // InitAndAddToList makes for each supported node it visits.
                pManager.SetMaximumAndReset(CountSupportedNodes(tree.Root, predictor));

                // Acts as a stack of the segmentation nodes that are ancestors of the node being
                // visited; it starts empty for the root.
                List<SegmentationNode> segmentations = new List<SegmentationNode>();
                InitAndAddToList(pManager, predictor, tree.Root, _rtHolderList, null, segmentations);
            }
            else
            {
                // Without a usable tree, a tree whose root is a default "None" function replaces
                // it, and no holders are created, so HasModels is false.
                predictor.WorkflowInfo.AnalyseTree = predictor.AnalyseTree = new AnalyseTree((string)null)
                {
                    Root = FunctionHelper.CreateDefaultFunction("None"),
                };
            }
        }

        /// <summary>
        /// Recursively counts supported nodes, including descendants of unsupported ones; for
        /// example, a supported root with one supported child and one disabled child gives 2.
        /// </summary>
        private static int CountSupportedNodes(FunctionTreeNode node, RtFramePredictor predictor)
        {
            if (node == null)
            {
                return 0;
            }

            int count = SupportNode(node, predictor) ? 1 : 0;
            foreach (FunctionTreeNode child in node.ChildList)
            {
                count += CountSupportedNodes(child, predictor);
            }

            return count;
        }

        public virtual bool HasModels => _rtHolderList.Count > 0;

        public virtual List<RtModuleHolder> Holders => _rtHolderList;

        /// <summary>
        /// Visits one node, then its children, in pre-order, so holders from earlier nodes are
        /// already in rtList when later nodes validate their inputs. parentHolder is the holder in
        /// effect from the ancestors, and segmentations holds the open segmentation ancestors.
        /// </summary>
        private static void InitAndAddToList(IBreezeProgress pManager, RtFramePredictor predictor,
            FunctionTreeNode node, IList<RtModuleHolder> rtList, RtModuleHolder parentHolder,
            List<SegmentationNode> segmentations)
        {
            try
            {
                if (!SupportNode(node, predictor))
                {
                    // Returning here also skips the node's whole subtree.
                    return;
                }

                pManager.IncStep(1);

                // Children inherit this value; it is replaced only by a segmentation holder or by
                // a newly created descriptor holder.
                RtModuleHolder holder = parentHolder;
                RtWorkflow workflow = predictor.Workflow;
                WorkflowInfo info = predictor.WorkflowInfo;

                if (node is SegmentationNode segmentationNode)
                {
                    // A segmentation node is assumed to carry an AbstractSegmentation function;
                    // any other function fails the cast and is reported as a parameter error
                    // below.
                    AbstractSegmentation segmentation = (AbstractSegmentation)segmentationNode.Function;
                    RtModelModuleHolder segHolder = GetOrCreateSegmentationModule(
                        workflow, predictor, rtList, segmentation, segmentations);
                    holder = segHolder;
                    // The holder is null for a segmentation without an analysis, and the Contains
                    // check stops a reused holder from being added twice.
                    if (segHolder is not null && !rtList.Contains(segHolder))
                    {
                        rtList.Add(segHolder);
                    }

                    // The segmentation's own holder was built before this node is pushed, so its
                    // segmentation list holds only the outer segmentations; descendants see this
                    // one too.
                    Init(segmentation, workflow, info, node, segHolder);
                    segmentations.Add(segmentationNode);
                }

                if (node is DescriptorTreeNode descriptorTreeNode)
                {
                    AbstractBreezeFunction function = descriptorTreeNode.Function;
                    // A function with no analysis is initialised without a holder and leaves the
                    // inherited holder unchanged for the children.
                    if (string.IsNullOrEmpty(function.AnalyseUid))
                    {
                        Init(function, workflow, info, descriptorTreeNode, null);
                    }
                    else
                    {
                        Analyse analyse = function.Analyse;
                        // An existing holder for an equal analysis is reused and passed to Init,
                        // but it does not become the children's holder.
                        RtModelModuleHolder descHolder = FromAnalyse(rtList, analyse);
                        // A new holder is made only for model descriptors or functions that
                        // calculate per pixel; otherwise Init receives null.
                        if (descHolder is null && (function is AbstractModelDescriptor || function.CalculatePixel))
                        {
                            descHolder = CreateModelModuleHolder(workflow, predictor, analyse, function,
                                RtModelModuleHolder.ApplyTo.Pixel, rtList, segmentations);
                            if (function is AbstractModelDescriptor model)
                            {
                                // A model descriptor enters the top-level list only when it was
                                // not attached as a hierarchical sub-holder and it calculates per
                                // pixel.
                                if (!CheckHierarchy(parentHolder, descHolder, model, node) && model.CalculatePixel)
                                {
                                    rtList.Add(descHolder);
                                }
                            }
                            else if (function.CalculatePixel)
                            {
                                rtList.Add(descHolder);
                            }

                            // The new holder is passed to the children even when it was not added
                            // to the list.
                            holder = descHolder;
                        }

                        Init(function, workflow, info, descriptorTreeNode, descHolder);
                    }
                }

                if (node is ActionNode actionNode)
                {
                    // Action nodes are initialised without any holder.
                    Init(node.Function, workflow, info, actionNode, null);
                }

                foreach (FunctionTreeNode child in node.ChildList)
                {
                    InitAndAddToList(pManager, predictor, child, rtList, holder, segmentations);
                }

                // Popped only after the children are done, so the stack again matches the
                // ancestors of the next sibling. AddObjectModes runs after the whole subtree has
                // been initialised.
                if (node is SegmentationNode segToRemove)
                {
                    segmentations.Remove(segToRemove);
                    ((AbstractSegmentation)segToRemove.Function).AddObjectModes();
                }
            }
            catch (CodedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Other errors are logged and rewrapped with the node's name, plus its id when it
                // has one; for example, a node named Pls with id 3 gives "Pls_#3: " followed by
                // the message.
                if (node is FunctionTreeNodeWithId node1)
                {
                    throw new CodedException(CodedMessage.ParameterError,
                        $"{node.Function.Info.Name}_#{node1.Id}: {e.Message}");
                }

                throw new CodedException(CodedMessage.ParameterError,
                    $"{node.Function.Info.Name}: {e.Message}");
            }
        }

        private static bool SupportNode(FunctionTreeNode node, RtFramePredictor predictor)
        {
            // Disabled nodes are never supported. For a function that is not a CameraSegmentation,
            // the null-conditional yields null, which is not false, so only its Enabled flag
            // counts.
            return node.Enabled && (node.Function as CameraSegmentation)?.Support(predictor.WorkflowInfo) != false;
        }

        /// <summary>
        /// Input order is validated even when OnlyHolders is set; only the function's own Init is
        /// skipped in that mode.
        /// </summary>
        private static void Init(AbstractBreezeFunction function, RtWorkflow workflow, WorkflowInfo workflowInfo,
            FunctionTreeNode node, RtModuleHolder holder)
        {
            ValidateInputNodes(node);
            if (!workflowInfo.OnlyHolders)
            {
                function.Init(workflow, workflowInfo, node, holder);
            }
        }

        private static void ValidateInputNodes(FunctionTreeNode node)
        {
            // Each input node the function reads from must come before it in the tree; the first
            // violation throws.
            foreach (FunctionTreeNode input in node.Function.GetInputNodes())
            {
                if (input.IsAfter(node))
                {
                    throw new CodedException(CodedMessage.ParameterError,
                        $"Input `{input.AliasOrNodeString}` must be before `{node.AliasOrNodeString}`");
                }
            }
        }

        /// <summary>
        /// Returns null for a segmentation without an analysis uid. It throws when a uid is set but
        /// its Analyse cannot be resolved, and otherwise reuses or creates a pixel-level holder.
        /// </summary>
        private static RtModelModuleHolder GetOrCreateSegmentationModule(RtWorkflow workflow,
            RtFramePredictor predictor, IList<RtModuleHolder> rtList, AbstractSegmentation segmentation,
            List<SegmentationNode> segmentations)
        {
            string uid = segmentation.AnalyseUid;
            if (!string.IsNullOrEmpty(uid))
            {
                Analyse analyse = segmentation.Analyse ?? throw new Exception("Cannot find model with id = " + uid);
                RtModelModuleHolder holder = FromAnalyse(rtList, analyse);
                return holder ?? CreateModelModuleHolder(workflow, predictor, analyse, segmentation,
                    RtModelModuleHolder.ApplyTo.Pixel, rtList, segmentations);
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the new holder has been attached as a sub-holder of the parent.
        /// That requires both holders to be classification holders, the descriptor and its parent
        /// node's function to be PlsPredClassificationDescriptor, and a non-empty connection class.
        /// </summary>
        private static bool CheckHierarchy(RtModuleHolder parentHolder, RtModelModuleHolder modelModuleHolder,
            AbstractModelDescriptor modelDescriptor, FunctionTreeNode node)
        {
            if (parentHolder is RtClassificationModelModuleHolder parentClassModuleHolder
                && modelModuleHolder is RtClassificationModelModuleHolder moduleHolder
                && modelDescriptor is PlsPredClassificationDescriptor plsPred
                && node.Parent.Function is PlsPredClassificationDescriptor)
            {
                string connectionClass = plsPred.ConnectionClass;
                if (string.IsNullOrEmpty(connectionClass))
                {
                    // Without a connection class the model is treated as independent, so the
                    // caller may add it to the top-level list.
                    return false;
                }

                if (!parentClassModuleHolder.SupportsHierarchy || !moduleHolder.SupportsHierarchy)
                {
                    // When both holders lack hierarchy support, the parent node is the one named
                    // in the error.
                    string nodeString = !parentClassModuleHolder.SupportsHierarchy
                        ? node.Parent.AliasOrNodeString
                        : node.AliasOrNodeString;
                    throw new CodedException(CodedMessage.ParameterError,
                        $"node `{nodeString}` does not support hierarchical structures");
                }

                parentClassModuleHolder.AddSubHolder(moduleHolder, connectionClass);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Linear search for the first model holder whose Analyse equals the given one; other
        /// holder kinds are ignored, and null means no match.
        /// </summary>
        private static RtModelModuleHolder FromAnalyse(IList<RtModuleHolder> list, Analyse analyse)
        {
            foreach (RtModuleHolder rtModuleHolder in list)
            {
                if (rtModuleHolder is RtModelModuleHolder moduleHolder && moduleHolder.Analyse.Equals(analyse))
                {
                    return moduleHolder;
                }
            }

            return null;
        }

        /// <summary>
        /// Object-level holders use a line width of 1, take band count, band names and info from
        /// the line holder, and use an empty segmentation list with chunks, threads and blocks all
        /// set to 1. For classification results, hierarchical child models are attached beneath
        /// them.
        /// </summary>
        public static RtModelModuleHolder CreateModelModuleHolderObject(Analyse analyse, FunctionTreeNode node,
            RtModelModuleHolder lineHolder)
        {
            RtModelModuleHolder returnValue = CreateModelModuleHolder(analyse, node.Function,
                new LineWidth(1), lineHolder.BandCount, lineHolder.RowsBandNames,
                RtModelModuleHolder.ApplyTo.Object,
                new SegmentationList(), lineHolder.Info, 1, 1, 1);

            if (returnValue is RtClassificationModelModuleHolder classificationModuleHolder)
            {
                AddHierarchicalModels(classificationModuleHolder, node);
            }

            return returnValue;
        }

        /// <summary>
        /// Recurses through child nodes: each PlsPredClassificationDescriptor child with a
        /// connection class gets an object-level holder attached under that class, and then its own
        /// children are processed. Children without a connection class, and their subtrees, are
        /// skipped.
        /// </summary>
        private static void AddHierarchicalModels(RtClassificationModelModuleHolder parentHolder,
            FunctionTreeNode node)
        {
            foreach (FunctionTreeNode functionTreeNode in node.ChildList)
            {
                if (functionTreeNode is DescriptorTreeNode descriptorTreeNode
                    && descriptorTreeNode.Function is PlsPredClassificationDescriptor plsPred)
                {
                    string connectionClass = plsPred.ConnectionClass;
                    if (!string.IsNullOrEmpty(connectionClass))
                    {
                        // The cast assumes a PLS prediction classification analysis produces a
                        // classification holder. WorkflowInfo is null here, so holders that read
                        // hardware acceleration from it receive null.
                        RtClassificationModelModuleHolder moduleHolder =
                            (RtClassificationModelModuleHolder)CreateModelModuleHolder(plsPred.Analyse,
                                descriptorTreeNode.Function, new LineWidth(1), parentHolder.BandCount,
                                parentHolder.RowsBandNames,
                                RtModelModuleHolder.ApplyTo.Object,
                                new SegmentationList(), (WorkflowInfo)null, 1, 1, 1);
                        parentHolder.AddSubHolder(moduleHolder, connectionClass);
                        AddHierarchicalModels(moduleHolder, descriptorTreeNode);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a pixel-level holder sized from the predictor's line width, bands, chunks,
        /// threads and blocks. The segmentation list is made from the current segmentation
        /// ancestors, and the holder's input analyses are checked against holders created earlier.
        /// </summary>
        private static RtModelModuleHolder CreateModelModuleHolder(RtWorkflow workflow, RtFramePredictor predictor,
            Analyse analyse, AbstractBreezeFunction function, RtModelModuleHolder.ApplyTo applyTo,
            IList<RtModuleHolder> rtList, List<SegmentationNode> segmentationNodes = null)
        {
            SegmentationList segmentations = new SegmentationList(predictor.WorkflowInfo, segmentationNodes,
                predictor.Chunks, predictor.Threads, predictor.Blocks, predictor.LineWidth);
            RtModelModuleHolder holder = CreateModelModuleHolder(analyse, function, predictor.LineWidth,
                predictor.BandCount, predictor.BandNames,
                applyTo, segmentations, predictor.WorkflowInfo, predictor.Chunks, predictor.Threads,
                predictor.Blocks);
            if (holder != null)
            {
                // A null holder (the ClassificationObject method) skips input validation.
                ValidateInputAnalysesInRtList(workflow, holder, rtList);
            }

            return holder;
        }

        private static void ValidateInputAnalysesInRtList(RtWorkflow workflow, RtModelModuleHolder holder,
            IList<RtModuleHolder> rtList)
        {
            // For each required input analysis, some model holder already in rtList must carry an
            // analysis with the same uid (ordinal comparison).
            foreach ((string inputAnalyseUid, int inputPropertyIndex) in holder.GetInputAnalyseProperty())
            {
                bool exists = false;
                foreach (RtModuleHolder rtModuleHolder in rtList)
                {
                    if (rtModuleHolder is RtModelModuleHolder moduleHolder)
                    {
                        if (string.Equals(moduleHolder.Analyse?.Uid, inputAnalyseUid, StringComparison.Ordinal))
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (!exists)
                {
                    // The error names the input property when the uid resolves to an analysis in
                    // the workflow, and falls back to the raw uid otherwise.
                    string inputPropertyName = inputAnalyseUid;
                    Analyse inputAnalyse = workflow.AnalyseList.ById(inputAnalyseUid);
                    if (inputAnalyse != null)
                    {
                        inputPropertyName = inputAnalyse.PropertyFactors[inputPropertyIndex].Name;
                    }

                    throw new InvalidOperationException($"Requires input property '{inputPropertyName}' has not been calculated yet. It must appear earlier in the tree.");
                }
            }
        }

        private static RtModelModuleHolder CreateModelModuleHolder(Analyse analyse, AbstractBreezeFunction function,
            LineWidth lineWidth, BandCount bandCount, BandNames bandNames, RtModelModuleHolder.ApplyTo applyTo,
            SegmentationList segmentations, WorkflowInfo info, int chunks, int threads, int blocks)
        {
            // Compatibility with the band count and band names is asserted before any holder is
            // built, so a mismatch fails before construction.
            RtModelParameters rtModelParameters = analyse.ModelParameters;
            rtModelParameters.AssertCompatible(analyse, bandCount, bandNames);

            IList<IRtModule> transformationList = new List<IRtModule>();
            // Only functions that carry transformation settings supply modules, built per block;
            // all others pass an empty list to holders that take one.
            if (function is ITransformationParameter holdTransformationConfig)
            {
                transformationList = holdTransformationConfig.Modules(blocks);
            }

            // Constructor argument orders differ between holder types: for example, the MWL holder
            // takes blocks before threads while the USGS holder takes threads before blocks. Only
            // SIMCA receives applyTo, only QuantificationPca receives chunks, and only Saturation
            // receives the full info. ClassificationObject yields no holder, and any unlisted
            // method throws.
            return analyse.Method.Value switch
            {
                Analyse.ModelMethod.ModelMethodEnum.ClassificationPlsDa => new RtPlsDaModelModuleHolder(analyse,
                    rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationPls => new RtPlsModelModuleHolder(analyse,
                    rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationUnmixing => new RtConstrainedUnmixingModuleHolder(
                    analyse, rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.SamplePca => new RtPcaModelModuleHolder(analyse, rtModelParameters,
                    bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.SimcaClassification => new RtSimcaModelModuleHolder(analyse,
                    rtModelParameters, bandCount, lineWidth, bandNames, blocks, applyTo, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationCurveSeparation => new
                    RtCurveSeparationModuleHolder(analyse, rtModelParameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationUsgs => new RtUsgsModuleHolder(analyse,
                    transformationList, rtModelParameters, bandCount, lineWidth, bandNames, threads, blocks,
                    segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationRuntime => new RtOnnxClassificationModelModuleHolder(
                    analyse, rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations,
                    info?.UseHardwareAcceleration, threads, OnnxRtModule.ModelType.Classification),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationRuntime =>
                    new RtOnnxQuantificationModelModuleHolder(analyse, rtModelParameters, bandCount, lineWidth,
                        bandNames, blocks, segmentations, info?.UseHardwareAcceleration, threads),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationExpression => new RtExpressionModuleHolder(analyse,
                    transformationList, rtModelParameters, bandCount, lineWidth, bandNames, threads, blocks,
                    segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationExpression => new
                    RtExpressionClassificationModuleHolder(analyse, transformationList, rtModelParameters, bandCount,
                        lineWidth, bandNames, threads, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationSam => new
                    RtSpectralAngleMapperModuleHolder(analyse, transformationList, rtModelParameters, bandCount,
                        lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationSaturation => new
                    RtSaturationModuleHolder(analyse, rtModelParameters, bandCount, lineWidth, bandNames, blocks,
                        segmentations, info),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationMwl => new RtMwlModuleHolder(analyse,
                    transformationList, rtModelParameters, bandCount, lineWidth, bandNames, blocks, threads,
                    segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationANN => new RtMlModelModuleHolder(analyse,
                    rtModelParameters, bandCount, lineWidth, bandNames, blocks,
                    segmentations, threads),
                Analyse.ModelMethod.ModelMethodEnum.SampleRuntime => new RtOnnxClassificationModelModuleHolder(analyse,
                    rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations,
                    info?.UseHardwareAcceleration, threads, OnnxRtModule.ModelType.Sample),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationPcaMemory => new
                    RtQuantificationPcaMemoryModelModuleHolder(analyse, transformationList, rtModelParameters,
                        bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationPca => new RtQuantificationPcaModelModuleHolder(
                    analyse, transformationList, rtModelParameters, bandCount, lineWidth, bandNames,
                    blocks, chunks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationCluster => new RtClassificationClusterModelModuleHolder(
                    analyse, transformationList, rtModelParameters, bandCount, lineWidth, bandNames,
                    blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationDataSlicing => new
                    RtDataSlicingClassificationModuleHolder(analyse, transformationList, rtModelParameters, bandCount,
                        lineWidth, bandNames, threads, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationRgb => new
                    RtTernaryRgbClassificationModuleHolder(analyse,
                        rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.QuantificationRgb => new
                    RtPseudoRgbQuantificationModuleHolder(analyse,
                        rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationPython => new RtPythonClassificationModuleHolder(
                    analyse, rtModelParameters, bandCount, lineWidth, bandNames, blocks, segmentations, threads),
                Analyse.ModelMethod.ModelMethodEnum.ClassificationObject => null,
                _ => throw new Exception($"No such model method: {analyse.Method?.ToString()}")
            };
        }
    }
}
