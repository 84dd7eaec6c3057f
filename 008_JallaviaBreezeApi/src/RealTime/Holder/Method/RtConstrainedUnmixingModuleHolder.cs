/*
 * Unmixes each pixel column into end-member abundances with a constrained spectral unmixer, using
 * one wavelength region taken from the "Base" module setup. The "type" parameter selects the
 * output. With type 0, each end member becomes a quantification band, and an optional polynomial
 * expression over the abundances is written to the last row. With type 1, abundances go into a
 * private frame and the model frame gets the 1-based index of the largest abundance. Scratch
 * matrices, parsers and parser nodes are kept per block, so blocks never share mutable state.
 */
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using static Jallavia.Breeze.Api.RealTime.Segmentation.Spatial.IntensitySegmentation;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using static Jallavia.Breeze.Api.RealTime.Unmixing.Sample;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynomial;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtConstrainedUnmixingModuleHolder : RtModelModuleHolder
{
    private readonly RtModelFramePool _framePool;
    private readonly ConstrainedSpectralUnmixer _unmixer;
    private readonly BandRegion _region;
    /// <summary>
    /// This holds one scratch matrix per block, which receives the cropped region of that block's
    /// spectra; entries are allocated on first use and released in CleanUp.
    /// </summary>
    private Matrix<float>?[] tempFrame;
    private readonly List<RtPolyNode>[] _polyNodesPerBlock;
    /// <summary>
    /// There is one parser per block, each bound to its own node list in _polyNodesPerBlock; both
    /// arrays stay null when the setup has an empty expression.
    /// </summary>
    private readonly RtPolynomialParser?[] _parser;
    private readonly int _endMembers;
    private readonly int _type;
    private readonly RtFrame? _classificationFrame;

    public RtConstrainedUnmixingModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList segmentations) : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification, 300);

        // CACHE SOME STUFF
        float[] rowz = rowsBandNames.ToFloatArray();
        RtModelParameters.RtModel model = modelParameter.Model;
        RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
        // The configured regions are turned into band positions against the numeric band names.
        // Only the first region is kept for cropping; all of them are passed to the unmixer as
        // updated ranges.
        List<BandRegion> bandRegions = Sample.WavelengthStartEnd(Sample.ParseRegions(setup, ""), rowz);
        List<WavelengthRegion> regionsUpdated = Sample.UpdateRange(bandRegions, rowz);
        float[] wavelengthsCropped = Sample.WavelengthCrop(bandRegions, rowz);
        _region = bandRegions[0];
        _type = setup.HasParameter("type") ? setup.GetScalarInt("type", 0) : 0;
        int method = setup.HasParameter("method") ? setup.GetScalarInt("method", 0) : 0;
        int correction = setup.GetScalarInt("correction", 0);
        List<Reference> references = new();
        _endMembers = setup.GetScalarInt("endMembers", 0);
        // End members are read from modules named "endMember1" through "endMemberN", counting from
        // 1. With endMembers 0, there are no references and no variables.
        for (int i = 1; i <= _endMembers; i++)
        {
            Reference reference = new(model.GetModule("endMember" + i));
            references.Add(reference);
            // For quantification, each end member is tied to the property factor that has the same
            // name, with index i.
            if (_type == 0) RealtimeVariables.Add(new RtVariable(this, (PropertyFactor)analyse.PropertyFactors.GetByName(reference.Name), reference.Name, i, 0, 1));
        }
        if (_type == 1)
        {
            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            // With type 1, abundances are written into this extra frame, because the model frame
            // only holds the class band.
            _classificationFrame = new RtFrame(new BlockLayout(frameColumns, blocks), frameRows, frameColumns, rowsBandNames);
        }
        string expression = setup.GetString("expression");
        if (expression.Length > 0)
        {
            _parser = new RtPolynomialParser[blocks];
            _polyNodesPerBlock = new List<RtPolyNode>[blocks];
            for (int i = 0; i < blocks; i++)
            {
                var polyNodes = _polyNodesPerBlock[i] = new List<RtPolyNode>();
                foreach (var reference in references)
                {
                    // The nodes are added in reference order, so node j stands for end member j
                    // and gets abundance row j in ApplyLocal.
                    polyNodes.Add(new RtPolyNode(StringHelper.VariableName(reference.Name), float.NaN));
                }
                _parser[i] = new RtPolynomialParser(expression, polyNodes.ToArray());
            }
        }
        _unmixer = new ConstrainedSpectralUnmixer(references, correction, method, regionsUpdated, maxiter: 100, tol: 1e-10f, blocks);
        // The sum-constraint matrices are built once here from the cropped wavelengths, before any
        // block is unmixed.
        _unmixer.MakeCsumMatrices(wavelengthsCropped);
        tempFrame = new Matrix<float>[blocks];
    }

    public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
    {
        Segmentations.SetFrame(frameStack, chunk);
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    protected internal override void ApplyLocal(RtFrame matrixX, RtModelFrame matrixY, BlockInfo blockInfo)
    {
        int thread = blockInfo.Thread;
        int block = blockInfo.Block;
        var frame = matrixX.GetFloatMatrix(block).Matrix;
        // The scratch matrix has one row per band of the region and one column per pixel column of
        // this block.
        tempFrame[block] ??= CreateMatrix.Dense<float>(_region.Size, frame.ColumnCount);
        SegmentationList.SegmentationBlock segmentationBlock = Segmentations.IsWithinSample(matrixX, blockInfo.Chunk, thread, block);
        var result = _type == 0 ? matrixY.GetFloatMatrix(block) : _classificationFrame.GetFloatMatrix(block);
        var resultMatrix = result.Matrix;
        // Unmixing only runs when at least one pixel of the block is inside the sample; otherwise
        // the abundances are all zero.
        if (segmentationBlock.NumberWithin > 0)
        {
            Sample.CopyRegion(frame, tempFrame[block], _region);
            _unmixer.UnMix(tempFrame[block], resultMatrix, block, segmentationBlock);
        }
        else result.Fill(0);
        // This limits the nodes that are read to the rows that actually exist in the result
        // matrix.
        int endMemberCount = Math.Min(_endMembers, resultMatrix.RowCount);
        if (_type == 0)
        {
            if (_parser != null)
            {
                for (int i = 0; i < resultMatrix.ColumnCount; i++) 
                {
                    for (int j = 0; j < endMemberCount; j++)
                    {
                        _polyNodesPerBlock[block][j].Num = resultMatrix[j,i];
                    }
                    // For each pixel column, nodes take that column's abundances, and the
                    // evaluated expression overwrites the last row.
                    resultMatrix[resultMatrix.RowCount - 1,i] = _parser[block].Evaluate();
                }
            }
        }
        else
        {
            Matrix<float> classificationMatrix = matrixY.GetFloatMatrix(block).Matrix;
            for (int i = 0; i < resultMatrix.ColumnCount; i++)
            {
                // Argmax per column: abundances [0.2, 0.7, 0.1] give class 2. An all-zero column
                // from the no-sample branch gives class 1, because j=0 beats float.MinValue. With
                // no end members, componentMax stays at -1 and the class is 0.
                int componentMax = -1;
                float valueMax = float.MinValue;
                for (int j = 0; j < _endMembers; j++)
                {
                    float value = resultMatrix[j, i];
                    if (value > valueMax)
                    {
                        componentMax = j;
                        valueMax = value;
                    }
                }
                classificationMatrix[0, i] = componentMax + 1;
            }
        }
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
    {
        var bandNames = new List<string>();
        RtModelParameters.RtModuleSetup setup = modelParameter.Model.GetModule("Base");
        // The type is read again from the setup here, using the same rules as the constructor.
        int type = setup.HasParameter("type") ? setup.GetScalarInt("type", 0) : 0;
        // Type 0 gives one band per property factor, named "{analyseUid}_{factorUid}"; any other
        // type gives a single category band.
        if (type == 0)
        {
            foreach (PropertyFactor propertyFactor in analyse.PropertyFactors)
            {
                bandNames.Add(analyse.Uid + "_" + propertyFactor.Uid);
            }
        }
        else
        {
            bandNames.Add(analyse.Uid + "_" + analyse.CategoryFactor.Uid);
        }
        return bandNames;
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _unmixer.CleanUp();
        _framePool.CleanUp();
        // The scratch matrices are dropped; only the pool and the unmixer get explicit cleanup.
        tempFrame = null;
    }
}
