/*
 * Combines three per-pixel classification results into one code image. Each pixel gets a value
 * from 0 to 7: 4 if the red model's class is in the red set, plus 2 for green and 1 for blue. Init
 * must run first. It builds the model holder, turns each class parameter into a set of class
 * indices and resolves each id parameter to the Uid of that node's analysis. Perform reads the
 * frames of each model with those Uids, writes the code into the holder's result frames and
 * returns only a placeholder value.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class TernaryRgbDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor
{
    private readonly ClassParameter _classParameter1;
    private readonly ClassParameter _classParameter2;
    private readonly ClassParameter _classParameter3;
    private readonly IdParameter _idParameter1;
    private readonly IdParameter _idParameter2;
    private readonly IdParameter _idParameter3;
    private readonly AnalyseParameter _analyseParameter;

    /// <summary>
    /// Class indices that count as a hit for each channel; a class with subclasses contributes all
    /// of their indices.
    /// </summary>
    private HashSet<int> _classIndexRed;
    private HashSet<int> _classIndexGreen;
    private HashSet<int> _classIndexBlue;
    
    /// <summary>
    /// Analysis Uids of the nodes named by the id parameters, used to select each model's frames.
    /// </summary>
    private string _id1;
    private string _id2;
    private string _id3;

    private FunctionTreeNode _node;
    public override Analyse Analyse => _analyseParameter.Analyse;
    
    public RtModuleHolder ModelHolder { get; set; }
    
    public class DescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new TernaryRgbDescriptor(this);
        
        public override string Name => "TernaryRgbDescriptor";
    }

    public TernaryRgbDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        // Add the parameters needed in the node
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [Analyse.ModelType.Classification]));

        // Add nodes and classes
        AddParameter(_idParameter1 = new IdParameter("id1"));
        AddParameter(_idParameter2 = new IdParameter("id2"));
        AddParameter(_idParameter3 = new IdParameter("id3"));
            
        // Each class parameter is tied to the matching id parameter, so its classes come from that
        // node.
        AddParameter(_classParameter1 = new ClassParameter("class_red", "id", _idParameter1));
        AddParameter(_classParameter2 = new ClassParameter("class_green", "id", _idParameter2));
        AddParameter(_classParameter3 = new ClassParameter("class_blue", "id", _idParameter3));
            
        // Add the namings of the output data from the node (a node returns an array of floats)
        AddOutput("value");
    }
    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        // We need to call the base class to setup basic stuff
        base.Init(workflow, workflowInfo, node, holder);
        // Must be set before SetFromCategory, which resolves classes against _node.
        _node = node;
        // The holder must be an RtModelModuleHolder, or the cast throws.
        ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);
        _classIndexRed = SetFromCategory(_classParameter1);
        _classIndexGreen = SetFromCategory(_classParameter2);
        _classIndexBlue = SetFromCategory(_classParameter3);
        
        // Throws if the id names no sibling node.
        _id1 = _idParameter1.GetNodeOrThrow(node).Analyse.Uid;
        _id2 = _idParameter2.GetNodeOrThrow(node).Analyse.Uid;
        _id3 = _idParameter3.GetNodeOrThrow(node).Analyse.Uid;
    }

    private HashSet<int> SetFromCategory(ClassParameter classParameter)
    {
        // Tries GetCatClass first and ClassFromCategory next, and throws ArgumentException if
        // neither resolves a class.
        var cat = classParameter.GetCatClass(_node) ?? classParameter.ClassFromCategory(_node) ?? throw new System.ArgumentException("Failed to resolve class");
        if (cat.SubClasses is { Count: > 0 })
            return cat.SubClasses.Select(s => s.ValueIdx).ToHashSet();
        return [cat.ValueIdx];
    }
    
    

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var framesR = framesAndRefs.Frames.ModelFrames(_id1);
        var framesG = framesAndRefs.Frames.ModelFrames(_id2);
        var framesB = framesAndRefs.Frames.ModelFrames(_id3);
        
        // Frame row y and pixel column x index both the input model frames and the destination
        // frame.
        spatialObject.ForEveryPixel((x, y) =>
         {
             var dstFrame = ModelHolder.GetResultFrame(framesAndRefs.Frames[y]);
             var indexR = (int)framesR[y][WavelengthIndex.Zero, (PixelIndex)x];
             var indexG = (int)framesG[y][WavelengthIndex.Zero, (PixelIndex)x];
             var indexB = (int)framesB[y][WavelengthIndex.Zero, (PixelIndex)x];

             bool isR = _classIndexRed.Contains(indexR);
             bool isG = _classIndexGreen.Contains(indexG);
             bool isB = _classIndexBlue.Contains(indexB);
             // Equivalent to 4*R + 2*G + B; for example, red and blue hits with no green hit give
             // 5.
             dstFrame[WavelengthIndex.Zero, (PixelIndex)x] =
                 (isR, isG, isB) switch
                 {
                     (true, true, true) => 7,
                     (true, true, false) => 6,
                     (true, false, true) => 5,
                     (false, true, true) => 4,
                     (true, false, false) => 3,
                     (false, true, false) => 2,
                     (false, false, true) => 1,
                     _ => 0                        // all false
                 };
         });
        // The image is the real result, so a single zero is returned to fill the "value" output.
        return new float[1];
    }

    
    public override bool HasResult(int index) => false;
    public override bool HasThumbnail(int index) => true;
    public override bool CalculatePixel => true;
}
