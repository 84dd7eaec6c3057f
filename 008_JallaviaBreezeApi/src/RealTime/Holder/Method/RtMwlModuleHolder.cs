/*
 * Finds absorption minima in each pixel's spectrum and writes their depth, their wavelength and,
 * optionally, their width into a quantification frame. The constructor turns the configured
 * wavelength regions into per-thread MwlRegion buffers and gives each thread an MwlPositionList
 * large enough to hold every band of all regions. For each column of a block, ApplyLocal removes
 * the continuum in every region and keeps local minima below 1. It refines those minima with a
 * three-point parabola, filters them by depth threshold and visible ranges, sorts them deepest
 * first and writes the first _numPeaks. Frames come from a private pool per chunk, and the thread
 * index picks its own scratch objects.
 */
using Jallavia.Breeze.Api.Entry.Factors.Property;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Storage;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using static Jallavia.Breeze.Api.RealTime.Unmixing.Sample;
using Jallavia.Breeze.Api.RealTime.Usgs;
using Jallavia.Breeze.Api.Util.Arc;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Worker;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtMwlModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;
        private readonly int _numPeaks;
        private readonly List<WavelengthRegion> _visregions;
        private readonly MwlPositionList[] _minPositions;
        private readonly bool _identifyShoulderPoints;
        private readonly float _threshold;
        /// <summary>
        /// Holds one array per configured region, with one MwlRegion per thread, indexed as
        /// _regions[region][thread].
        /// </summary>
        private readonly List<MwlRegion[]> _regions = new();
        public RtMwlModuleHolder(Analyse analyse, IList<IRtModule> pretreatments, RtModelParameters modelParameter, BandCount bandCount, LineWidth frameColumns, BandNames rowsBandNames, int blocks, int threads, SegmentationList segmentations) : base(analyse, modelParameter, bandCount, frameColumns, rowsBandNames, blocks, segmentations)
        {
            RtModelParameters.RtModuleSetup baseSetup = modelParameter.Model.GetModule("Base");

            float[] w = rowsBandNames.ToFloatArray();

            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification);

            int maxSize = 0;

            // maxSize is the sum of the band counts of all regions; for example, regions of 10 and
            // 15 bands give 25. This bounds how many candidates one column can add.
            foreach (var region in baseSetup.ParseRegions().WavelengthStartEnd(w))
            {
                MwlRegion[] regions = new MwlRegion[threads];
                for (int i = 0; i < regions.Length; i++)
                {
                    regions[i] = new MwlRegion(region, w);
                }
                _regions.Add(regions);
                maxSize += regions[0].Abs;
            }

            _visregions = baseSetup.ParseRegions("vis");

            // Candidate buffers are per thread and reused for every column, so ApplyLocal
            // allocates nothing for them.
            _minPositions = new MwlPositionList[threads];
            for (int i = 0; i < threads; i++)
            {
                _minPositions[i] = new MwlPositionList(maxSize);
            }

            // The defaults are threshold 0, which keeps any minimum below 1, one peak, and no
            // width output.
            _threshold = baseSetup.GetScalarFloat("threshold", 0);
            _numPeaks = baseSetup.GetScalarInt("numpeaks", 1);

            _identifyShoulderPoints = baseSetup.GetBool("identifyShoulderPoints", false);

            for (int i = 0; i < analyse.PropertyFactors.Count; i++)
            {
                RealtimeVariables.Add(new RtVariable(this, (PropertyFactor)analyse.PropertyFactors[i], i));
            }

            PreProcessingModules.AddRange(pretreatments);

        }

        /// <summary>
        /// Produces one band name per property factor, built as the analyse Uid, an underscore and
        /// the factor Uid.
        /// </summary>
        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            var list = new List<string>();

            foreach (var propertyFactor in analyse.PropertyFactors)
            {
                list.Add(analyse.Uid + "_" + propertyFactor.Uid);
            }

            return list;
        }

        /// <summary>
        /// The block matrix must use dense column-major storage, or the cast below throws. Each
        /// column is one pixel spectrum with RowCount bands.
        /// </summary>
        protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {

            int block = blockInfo.Block;

            FloatMatrix localBlockData = preProcessingFrame.GetFloatMatrix(block);

            // Pretreatments modify the block in place before the peak search reads it.
            for (int i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(localBlockData, block);
            }

            var matrix = localBlockData.Matrix;
            var result = resultFrame.GetFloatMatrix(block).Matrix;

            var minPositions = _minPositions[blockInfo.Thread];
            var data = ((DenseColumnMajorMatrixStorage<float>)matrix.Storage).Data.AsSpan();


            for (int block1 = 0; block1 < matrix.ColumnCount; block1++)
            {

                // Discards the previous column's candidates; the array entries are reused rather
                // than recreated.
                minPositions.Reset();


                for (int regionIndex = 0; regionIndex < _regions.Count; regionIndex++)
                {
                    MwlRegion mwlRegion = _regions[regionIndex][blockInfo.Thread];
                    var regionData = mwlRegion.RemovedContinuum;

                    int lastIndex = regionData.Count - 1;
                    // Writes the continuum-removed values for bands Start..Stop of this column
                    // into the span. The span is the same array that backs regionData, so the loop
                    // below reads the fresh values.
                    ContinuumRemoval.RemoveContinuumWithConvexHull(data, mwlRegion.Start, mwlRegion.Stop, mwlRegion.RemovedContinuumSpan, matrix.RowCount, block1);

                    for (int i = 0; i < regionData.Count; i++)
                    {
                        float w1 = mwlRegion.W[i];
                        float v1 = regionData[i];

                        // Values of 1 or more lie on the hull and are skipped as non-absorbing.
                        if (v1 >= 1)
                        {
                            continue;
                        }
                        // Keeps only local minima. Ties with a neighbour still pass, so a flat
                        // bottom can add more than one candidate.
                        if (i > 0 && regionData[i - 1] < v1)
                        {
                            continue;
                        }
                        if (i < lastIndex && regionData[i + 1] < v1)
                        {
                            continue;
                        }

                        // Interior points are refined with the quadratic through the point and its
                        // two neighbours, whose vertex lies at x = -c1/(2*c2). For example, values
                        // 0.9, 0.8, 0.9 at 500, 510, 520 give x = 510 and v = 0.8. Points at i 0,
                        // 1 or lastIndex keep their band wavelength and raw value.
                        if (i > 1 && i < lastIndex)
                        {
                            mwlRegion.Y[0] = regionData[i - 1];
                            mwlRegion.Y[1] = regionData[i];
                            mwlRegion.Y[2] = regionData[i + 1];

                            var coffitients = mwlRegion.Polyfit[i].Perform(mwlRegion.Y);

                            double calculatedX = (-coffitients[1]) / (2 * (coffitients[2]));
                            w1 = (float)calculatedX;
                            v1 = (float)(coffitients[2] * (calculatedX * (calculatedX)) + coffitients[1] * calculatedX + coffitients[0]);
                        }


                        // The depth 1 - v must exceed the threshold; with threshold 0.05, a value
                        // of 0.9 passes and 0.97 does not. The wavelength must also fall inside a
                        // vis region.
                        if ((1 - v1 > _threshold) && WithinVisRegion(w1))
                        {
                            minPositions.Add(w1, v1, regionIndex, i);
                        }
                    }
                }


                // Sorting ascending by value puts the deepest minimum first.
                minPositions.Sort();

                int index = 0;
                // Each peak takes two rows, depth then wavelength, plus a width row when shoulders
                // are on. For example, two peaks with shoulders fill rows 0 to 5.
                for (int i = 0; i < _numPeaks; i++)
                {
                    if (i < minPositions.Index)
                    {
                        var p = minPositions.Array[i];
                        result[index++, block1] = 1 - p.Value;
                        result[index++, block1] = p.Wavelength;

                        if (_identifyShoulderPoints)
                        {
                            // Searches the candidate's own region outward for the nearest local
                            // maxima above at. With j_ at 0, at equals the minimum's value.
                            var reg = _regions[p.Region][blockInfo.Thread];
                            var regionData = reg.RemovedContinuum;

                            int lastIndex = regionData.Count - 1;
                            int j_ = 0;
                            double at = p.Value * (1 + (j_ / 100.0));
                            // If no such maximum is found on a side, that side uses the region's
                            // edge wavelength.
                            float wleft = reg.W[0];
                            float wright = reg.W[lastIndex];
                            for (int j = p.Index - 1; j > 0; j--)
                            {
                                if (regionData[j] > regionData[j - 1] && regionData[j] > regionData[j + 1] && regionData[j] > at)
                                {
                                    wleft = reg.W[j];
                                    break;
                                }
                            }

                            for (int j = p.Index + 1; j < lastIndex; j++)
                            {
                                if (regionData[j] > regionData[j - 1] && regionData[j] > regionData[j + 1] && regionData[j] > at)
                                {
                                    wright = reg.W[j];

                                    break;
                                }
                            }

                            // The width uses band wavelengths of the shoulders, not the
                            // interpolated peak wavelength.
                            result[index++, block1] = wright - wleft;
                        }
                    }
                    else
                    {
                        // A missing peak is written as depth 0 and wavelength -1, so the row
                        // layout stays fixed whatever the candidate count.
                        result[index++, block1] = 0;
                        result[index++, block1] = -1;

                        if (_identifyShoulderPoints)
                        {
                            result[index++, block1] = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if any vis region contains the wavelength, so an empty list rejects every
        /// candidate.
        /// </summary>
        private bool WithinVisRegion(float v)
        {
            for (int index = 0; index < _visregions.Count; index++)
            {
                var visregion = _visregions[index];

                if (visregion.Within(v))
                {
                    return true;
                }
            }

            return false;
        }

       

        /// <summary>
        /// Only adds a pooled frame for the chunk; the base implementation is not called.
        /// </summary>
        public override void PoolNewFrame(RtFrameStack frameStack, int chunk, int blocks)
        {
            
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _framePool.CleanUp();
        }


        /// <summary>
        /// Per-thread scratch space for one band region: the continuum output, the band
        /// wavelengths, precomputed parabola fits and a three-value input buffer for those fits.
        /// </summary>
        private class MwlRegion
        {
            public readonly int Start;
            public readonly int Stop;
            public readonly Vector<float> RemovedContinuum;
            public readonly float[] W;
            public readonly Polyfit[] Polyfit;
            private float[] _storage;
            /// <summary>
            /// Exposes the vector's backing array, so writes through the span change
            /// RemovedContinuum.
            /// </summary>
            public Span<float> RemovedContinuumSpan => _storage.AsSpan();

            public readonly double[] Y = new double[3];
            public MwlRegion(BandRegion region, float[] w)
            {
                Start = region.Start;
                Stop = region.Stop;
                RemovedContinuum = Vector<float>.Build.Dense(Abs);
                _storage = ((DenseVectorStorage<float>)RemovedContinuum.Storage).Data;
                W = new float[Abs];
                Polyfit = new Polyfit[Abs];
                int j = 0;

                // j counts positions within the region and i counts absolute bands. A fit is built
                // only where both neighbours exist in the full wavelength array.
                for (int i = Start; j < Polyfit.Length; j++, i++)
                {
                    W[j] = w[i];

                    if (i > 1 && i < w.Length - 1)
                    {
                        Polyfit[j] = new Polyfit(
                            [w[i - 1], w[i], w[i + 1]],2);
                    }
                }
            }

            /// <summary>
            /// Gives the inclusive band count; for example, Start 10 and Stop 19 give 10.
            /// </summary>
            public int Abs => Stop - Start + 1;
        }

        /// <summary>
        /// Fixed-capacity candidate list in which Index is both the count and the next free slot.
        /// Add writes at Index without growing, so the capacity must cover every candidate of one
        /// column.
        /// </summary>
        private class MwlPositionList : IComparer<MwlPosition>
        {
            public readonly MwlPosition[] Array;
            public int Index;

            public MwlPositionList(int maxSize = 100)
            {
                Array = new MwlPosition[maxSize];
                for (int i = 0; i < Array.Length; i++)
                {
                    Array[i] = new MwlPosition();
                }
            }

            public void Add(float w, float v, int region, int i)
            {
                MwlPosition mwlPosition = Array[Index++];
                mwlPosition.Wavelength = w;
                mwlPosition.Value = v;
                mwlPosition.Region = region;
                mwlPosition.Index = i;
            }

            public void Sort()
            {
                System.Array.Sort(Array, 0, Index, this);
            }

            public void Reset()
            {
                Index = 0;
            }

            /// <summary>
            /// Orders candidates by continuum-removed value, ascending.
            /// </summary>
            public int Compare(MwlPosition x, MwlPosition y)
            {
                return x.Value.CompareTo(y.Value);
            }
        }

        private class MwlPosition
        {
            public float Wavelength;
            public float Value;
            public int Region;
            public int Index;
        }

    }
}
