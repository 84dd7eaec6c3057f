/*
 * Builds a PCA model from the mean and covariance that the module holder has gathered, then
 * projects each object pixel's spectrum onto the leading components and writes the scores into the
 * analysis's model frames. Perform checks the holder and the bounding box, fits the model with
 * FitPcaModel, and takes the top eigenvectors with TopK. It then reads raw frames from the box's
 * first row through a frame predictor. Each row's blocks run in parallel through the pretreatment
 * modules before projection. Init must run first because it sets the component count, and every
 * return of Perform is a one-element placeholder array.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Holder.Method;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

public class PcaQuantificationDescriptor : AbstractDescriptor, TransformationParameter.ITransformationParameter
{
    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PcaQuantificationDescriptor(this);
        }

        public override string Name => "PcaQuantification";
    }

    /// <summary>
    /// Holds a fitted model. EigenVectors stores one component per column and one band per row, and
    /// FitPcaModel orders the columns by descending eigenvalue.
    /// </summary>
    public sealed class PcaModel
    {
        public PcaModel(double[] mean, double[] eigenValues, double[,] eigenVectors)
        {
            Mean = mean;
            EigenValues = eigenValues;
            EigenVectors = eigenVectors;
        }

        public double[] Mean { get; }

        public double[] EigenValues { get; }

        public double[,] EigenVectors { get; }

        /// <summary>
        /// Copies the first k eigenvalues and the first k eigenvector columns into new arrays. Any
        /// k outside 1 to the number of eigenvalues throws. For example, with 5 bands and k = 3 the
        /// result is 3 values and a 5x3 matrix.
        /// </summary>
        public (double[] eigenValues, double[,] eigenVectors) TopK(int k)
        {
            if (k <= 0 || k > EigenValues.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(k), k, $"Value must be between 1 and {EigenValues.Length}");
            }

            var topValues = new double[k];
            Array.Copy(EigenValues, topValues, k);
            // Rows are bands, so dimension 0 gives the band count.
            var bands = EigenVectors.GetLength(0);
            var topVectors = new double[bands, k];
            for (var compIdx = 0; compIdx < k; compIdx++)
            {
                for (var band = 0; band < bands; band++)
                {
                    topVectors[band, compIdx] = EigenVectors[band, compIdx];
                }
            }

            return (topValues, topVectors);
        }
    }

    private readonly AnalyseParameter _analyseParameter;
    private readonly TransformationParameter _transformationParameter;
    private readonly NumberParameter _componentsParameter;
    /// <summary>
    /// Set from the "components" parameter in Init. Perform uses it as the TopK argument and as the
    /// number of score rows it writes, so Perform fails with 0 if Init has not run.
    /// </summary>
    private int _components;

    protected PcaQuantificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", new List<Analyse.ModelType>
        {
            Analyse.ModelType.Quantification
        }));
        AddParameter(_componentsParameter = new NumberParameter("components", 3));
        AddParameter(new NumberParameter("maxPoints", 0));
        AddParameter(_transformationParameter = new TransformationParameter());
        AddParameter(new TextParameter("smooth", ""));
        AddOutput("value");
    }

    /// <summary>
    /// Expects covarianceFlat to be a row-major bands x bands matrix. It decomposes the matrix as
    /// symmetric, sorts component indices by descending eigenvalue, and copies values and columns
    /// into that order. For example, eigenvalues [0.2, 3.0, 1.1] give order [1, 2, 0] and sorted
    /// values [3.0, 1.1, 0.2].
    /// </summary>
    public static PcaModel FitPcaModel(double[] mean, double[] covarianceFlat, int bands)
    {
        if (covarianceFlat.Length != bands * bands)
        {
            throw new ArgumentException("Covariance array length must be bands * bands.", nameof(covarianceFlat));
        }

        var covariance = Matrix<double>.Build.Dense(bands, bands, (i, j) => covarianceFlat[i * bands + j]);
        var evd = covariance.Evd(Symmetricity.Symmetric);
        var eigenValues = evd.EigenValues.Real().ToArray();
        var eigenVectors = evd.EigenVectors;

        var order = new int[bands];
        for (var i = 0; i < bands; i++)
        {
            order[i] = i;
        }

        // The comparer compares b with a, the reverse of the usual order, so the sort is
        // descending.
        Array.Sort(order, (a, bIndex) => eigenValues[bIndex].CompareTo(eigenValues[a]));

        var sortedValues = new double[bands];
        var sortedVectors = new double[bands, bands];
        for (var i = 0; i < bands; i++)
        {
            var source = order[i];
            sortedValues[i] = eigenValues[source];
            for (var band = 0; band < bands; band++)
            {
                // Column source moves to column i, so each eigenvector stays paired with its
                // eigenvalue after sorting.
                sortedVectors[band, i] = eigenVectors[band, source];
            }
        }

        return new PcaModel(mean, sortedValues, sortedVectors);
    }

    public override Analyse Analyse => _analyseParameter.Analyse;
    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _components = _componentsParameter.GetValueInt();
    }

    public IList<IRtModule> Modules(int blocks)
    {
        return _transformationParameter.Modules(blocks);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // The cast throws if the holder is not a PCA quantification holder.
        var holder = (RtQuantificationPcaModelModuleHolder)Holder;
        // When a reuse block is set, no projection is done here.
        if (holder.ReuseBlock != null)
        {
            return new float[1];
        }

        var bounds = spatialObject.BoundingBox;
        // A box with a negative origin or no area cannot index rows or the mask, so it is skipped.
        if (bounds.Y < 0 || bounds.X < 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return new float[1];
        }

        var measurement = framesAndRefs.Measurement;
        var rtWorkflow = measurement.Workflow;
        var rawFile = measurement.RawFile;
        var header = rawFile.ReadHeader();
        var bands = header.BandCount.Value;

        var (mean, covarianceFlat, samples) = holder.ComputeMeanAndCovariance();
        // With no more samples than bands, the sample covariance cannot be full rank, so no model
        // is fitted.
        if (samples <= bands)
        {
            return new float[1];
        }

        var model = FitPcaModel(mean, covarianceFlat, bands);
        var modelFrames = framesAndRefs.Frames.ModelFrames(Analyse);
        var (_, evecs) = model.TopK(_components);
        // Flattens the vectors component by component so the inner projection loop reads memory in
        // sequence. The layout is evecsFlat[comp * bands + band]; with 4 bands, component 2, band
        // 1 sits at index 9.
        var evecsFlat = new double[_components * bands];
        for (var compIdx = 0; compIdx < _components; compIdx++)
        {
            var baseOffset = compIdx * bands;
            for (var band = 0; band < bands; band++)
            {
                evecsFlat[baseOffset + band] = evecs[band, compIdx];
            }
        }

        var pixelCount = bounds.Width * bounds.Height;
        // Holds one bit per bounding-box pixel in row-major local coordinates. Only pixels that
        // really belong to the object are set, since the box also covers pixels outside its shape.
        var mask = new BitArray(pixelCount);
        spatialObject.ForEveryPixel((x, y) =>
        {
            var lx = x - bounds.X;
            var ly = y - bounds.Y;
            // The uint cast turns a negative coordinate into a large number, so one comparison
            // rejects both below 0 and at or past the edge.
            if ((uint)lx < (uint)bounds.Width && (uint)ly < (uint)bounds.Height)
            {
                mask.Set(ly * bounds.Width + lx, true);
            }
        });

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        var rgbBands = header.RgbBandsOrDefault();
        var maxSignal = ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, rgbBands);
        // This is a workflow description for this one measurement only. The finally block disposes
        // it, even when the loop throws.
        var useWorkflowInfo = new WorkflowInfo(new List<Measurement> { measurement }, rgbBands, maxSignal, true, false, false, false, false)
        {
            ConvertTo = rtWorkflow.ConvertTo,
            BandNames = header.BandNames
        };

        try
        {
            var quantificationWorkflow = new RtWorkflow();
            var progress = framesAndRefs.ProgressManager ?? Util.BreezeProgressImpl.CreateEmpty();
            var integrationTime = new Util.Type.IntegrationTime.IntegrationTimes(measurement.MetaDataProperties.IntegrationTime());
            var reference = new RtReference(measurement);

            using var framePredictor = new RtFramePredictor(
                progress,
                quantificationWorkflow,
                useWorkflowInfo,
                header.BandCount,
                header.LineWidth,
                header.BandNames,
                rgbBands,
                maxSignal,
                integrationTime,
                null,
                ApplyChangesHandler.DefaultChunks
            );

            progress.InfoText = "PCA Quantification";
            progress.SetMaximumAndReset(header.FrameCount.Value);

            var pretreatments = Modules(framePredictor.Blocks);

            // Chunk sizes match the predictor's chunks, so each NextChunks result can go straight
            // to Apply.
            using var it = new FrameIterator(rawFile.File, header, null, true, 0L, 0, null, framePredictor.Chunks);
            // Jumps to the box's first row. The progress counter is advanced by the same amount so
            // that it shows absolute frame position.
            it.Skip(bounds.Y);
            progress.IncStep(bounds.Y);

            var processed = 0;
            // Each frame is one image row. The loop stops after bounds.Height rows, when the file
            // ends, or when the user aborts.
            while (it.HasMoreFrames() && processed < bounds.Height)
            {
                if (progress.IsAborted())
                {
                    break;
                }

                var rawFrames = it.NextChunks();
                var predictedStacks = framePredictor.Apply(rawFrames, reference, progress);
                foreach (var frameStack in predictedStacks)
                {
                    // A chunk can hold more frames than rows left in the box, so the extra frames
                    // are ignored.
                    if (processed >= bounds.Height)
                    {
                        break;
                    }

                    var frame = frameStack.ReferenceOrRawFrame;
                    var yGlobal = bounds.Y + processed;
                    // Scores go into the model frame at the absolute row, with one matrix row per
                    // component.
                    var scoresFrame = modelFrames[yGlobal];
                    var maskRowOffset = processed * bounds.Width;

                    // Runs the blocks of one row in parallel. localInit gives each worker its own
                    // centering buffer of band length, so workers share no writable state, and
                    // localFinally has nothing to merge.
                    Parallel.For(
                        0,
                        framePredictor.Blocks,
                        parallelOptions,
                        () => new double[bands],
                        (block, loopState, xcBuffer) =>
                        {
                            var chunk = frame.GetFloatMatrixByIndex(block);
                            var matrix = chunk.Matrix;
                            for (var i = 0; i < pretreatments.Count; i++)
                            {
                                // Pretreatment modules are applied to the chunk in list order
                                // before any values are projected.
                                pretreatments[i].Apply(chunk, block);
                            }

                            var scoresMatrix = scoresFrame.GetFloatMatrixByIndex(block).Matrix;
                            var columnCount = matrix.ColumnCount;
                            // The block's offset turns a column index inside the block into a
                            // global x coordinate.
                            var blockOffset = frame.GetBlockLayout().Offsets[block];
                            for (var col = 0; col < columnCount; col++)
                            {
                                var xGlobal = blockOffset + col;
                                var xLocal = xGlobal - bounds.X;
                                // Columns outside the box or the object mask are skipped, and
                                // their score cells are left as they were.
                                if ((uint)xLocal >= (uint)bounds.Width || !mask[maskRowOffset + xLocal])
                                {
                                    continue;
                                }

                                var v0 = matrix[0, col];
                                if (!float.IsFinite(v0))
                                {
                                    for (var comp = 0; comp < _components; comp++)
                                    {
                                        scoresMatrix[comp, col] = 0f;
                                    }

                                    continue;
                                }

                                // nonCst records whether any band differs from band 0 by more than
                                // 1e-6. A flat spectrum, or one with a non-finite value, gets zero
                                // scores instead of a projection.
                                var nonCst = false;
                                var hasInvalid = false;
                                xcBuffer[0] = v0 - mean[0];
                                for (var band = 1; band < bands; band++)
                                {
                                    var value = matrix[band, col];
                                    if (!float.IsFinite(value))
                                    {
                                        hasInvalid = true;
                                        // Breaking leaves the buffer only partly filled. That is
                                        // harmless because hasInvalid forces zero scores below.
                                        break;
                                    }

                                    if (!nonCst && Math.Abs(value - v0) > 1e-6f)
                                    {
                                        nonCst = true;
                                    }

                                    xcBuffer[band] = value - mean[band];
                                }

                                if (!nonCst || hasInvalid)
                                {
                                    for (var comp = 0; comp < _components; comp++)
                                    {
                                        scoresMatrix[comp, col] = 0f;
                                    }

                                    continue;
                                }

                                // Each score is the dot product of the mean-centered spectrum with
                                // one eigenvector. For example, a centered [1, 2] with vector
                                // [0.6, 0.8] gives 2.2.
                                for (var comp = 0; comp < _components; comp++)
                                {
                                    double sum = 0;
                                    var baseOffset = comp * bands;
                                    for (var band = 0; band < bands; band++)
                                    {
                                        sum += xcBuffer[band] * evecsFlat[baseOffset + band];
                                    }

                                    scoresMatrix[comp, col] = (float)sum;
                                }
                            }

                            return xcBuffer;
                        },
                        _ =>
                        {
                        }
                    );

                    processed++;
                }

                // Progress counts every frame stack in the chunk, including any past the box's
                // last row.
                progress.IncStep(predictedStacks.Count);
            }
        }
        finally
        {
            useWorkflowInfo.Dispose();
        }

        // The scores live in the model frames, so the returned value is only a placeholder.
        return new float[1];
    }

    public override bool HasResult(int index)
    {
        return true;
    }

    public override bool HasThumbnail(int index)
    {
        return true;
    }

    public override bool AddAnalysisToOutput => false;
}
