/*
 * Action that appends one semicolon-separated line per sample to a text file. Each line holds a
 * timestamp, every descriptor value below the first segmentation port or root, and optionally the
 * sample's average spectral profile. Init opens the file and writes a header only when the file is
 * empty, Perform writes and flushes one row, and CleanUp closes the writer, so Init must run
 * before Perform.
 */
using System.Collections.Generic;
using System.IO;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class LogAction : AbstractActionFunction
{
    public class ActionInfo : AbstractActionInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new LogAction(this);
        }

        public override string Name => "LogAction";
    }

    public LogAction(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_fileParameter = new FileParameter("file", ""));
        AddParameter(_spectraParameter = new BoolParameter("spectra", false));
    }

    public FileParameter FileParameter => _fileParameter;

    /// <summary>
    /// Filled in Init; the order of these nodes sets the column order of both the header and each
    /// row.
    /// </summary>
    private List<DescriptorTreeNode> _descriptorNodes; 
    private readonly FileParameter _fileParameter;
    private readonly BoolParameter _spectraParameter;
    private StreamWriter _writer;

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        FunctionTreeNode segmentNode = SegmentationNode.GetFirstSegmentationPortOrRoot(node);
        _descriptorNodes = segmentNode.GetDescriptorNodes(true, false);
        string file = _fileParameter.GetFile();
        // A missing file setting stops Init with an exception before any writer is opened.
        if (file == null)
        {
            throw new System.Exception("File must be specified");
        }
        _writer = File.AppendText(file);
        // AppendText creates a missing file, so a new file has length 0 here and gets the header;
        // an existing non-empty file is appended to without a second header.
        bool writeHead = new FileInfo(file).Length == 0;
        if (writeHead)
        {
            _writer.Write("Timestamp");
            foreach (DescriptorTreeNode descriptorNode in _descriptorNodes)
            {
                _writer.Write(";");
                _writer.Write(descriptorNode.AliasOrNodeString);
            }
            if (_spectraParameter.ValueBool)
            {
                for (int i = 0; i < BandNames.Count; i++)
                {
                    _writer.Write(";");
                    _writer.Write(BandNames[i]);
                }
            }
            _writer.WriteLine();
            _writer.Flush();
        }
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        _writer.Write(PrecisionTime.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffff"));
        foreach (DescriptorTreeNode descriptorNode in _descriptorNodes)
        {
            float value = sample.DescriptorHolder[descriptorNode.Id];
            _writer.Write(";");
            string d;
            // Category descriptors store a class index as a float. For example, 2.0 is cast to
            // class 2 and written as that class's name, and an index with no class falls back to
            // the formatted number.
            if (descriptorNode.Factor is CategoryFactor catF)
            {
                CatClass cat = catF.GetClass((int) value);
                d = cat != null ? cat.Name : RtDataFormat.ToString(value, 6);
            }
            else
            {
                d = RtDataFormat.ToString(value, 6);
            }
            _writer.Write(d);
        }

        if (_spectraParameter.ValueBool)
        {
            float[] profiles = sample.SamplePath.GetAverageProfile();
            // When there is no average profile, the row ends after the descriptor columns.
            if (profiles != null)
            {
                for (int i = 0; i < profiles.Length; i++)
                {
                    _writer.Write(";");
                    _writer.Write(RtDataFormat.ToString(profiles[i], 6));
                }
            }
        }
        _writer.WriteLine();
        // Flushing after every row writes each line to the file as soon as it is complete.
        _writer.Flush();
    }
    
    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
       // Logging spectra reads the average profile, so the Averages object mode is requested only
       // in that case.
       if (_spectraParameter.ValueBool)
       {
           modes.Add(ObjectMode.Averages);
       }
    }

    public override void CleanUp()
    {
        // The null check covers an Init that failed before the writer was opened.
        _writer?.Close();
    }
}
