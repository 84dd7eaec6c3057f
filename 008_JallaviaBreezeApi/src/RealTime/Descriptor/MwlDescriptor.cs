/*
 * Computes per-peak summary values for a sample from model frames whose rows hold, for each peak,
 * a value and a wavelength. Init builds the model holder for the selected analysis and can
 * restrict it to a contiguous band index range given as text. Init must run before Perform, which
 * uses the analysis Init caches. Perform reads each pixel's value/wavelength pair for the first
 * numpeaks peaks and keeps pairs with a positive value. For each peak, it outputs the record at
 * the median position after sorting by wavelength, then value. CleanUp releases the model holder.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using static Jallavia.Breeze.Api.Entry.Analyses.Analyse;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    // MwlDescriptor
    public class MwlDescriptor : AbstractDescriptor, RtOptimizer.IModelHolderDescriptor, TransformationParameter.ITransformationParameter
    {
        /// <summary>
        /// The previous array is passed back to ModelFrameArray on each Perform call.
        /// </summary>
        private RtModelFrame[]? _modelFrames;

        public override Analyse Analyse => _analyseParameter.Analyse;

        public RtModuleHolder? ModelHolder { get; set; }

        private readonly AnalyseParameter _analyseParameter;
        private readonly TransformationParameter _transformationParameter;
        private readonly NumberParameter _numPeaksParameter;
        private readonly TextParameter _rangeParameter;
        private Analyse? _analyse;
        private readonly MwlComparator _comparator = new();

        public MwlDescriptor(AbstractBreezeFunctionInfo info) : base(info)
        {
            AddParameter(_rangeParameter = new TextParameter("range", ""));
            AddParameter(_analyseParameter = new AnalyseParameter("analyse", [ModelType.Quantification]));
            AddParameter(new TextParameter("threshold", "0.1"));
            AddParameter(_numPeaksParameter = new NumberParameter("numpeaks", 1));
            AddParameter(_transformationParameter = new TransformationParameter());
            AddParameter(new TextParameter("smooth", ""));
            AddParameter(new TextParameter("add", ""));

            // Five depth/position output pairs are declared; Perform fills numpeaks pairs in the
            // same interleaved order.
            for (int i = 0; i < 5; i++)
            {
                AddOutput($"feature{i + 1}Depth");
                AddOutput($"feature{i + 1}Position");
            }
        }

        public IList<IRtModule> Modules(int blocks) => _transformationParameter.Modules(blocks);

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            ModelHolder = RtWorkflowHelper.CreateModelModuleHolderObject(Analyse, node, (RtModelModuleHolder)holder);
            if (!string.IsNullOrEmpty(_rangeParameter.Text))
            {
                var names = workflowInfo.BandNames;
                if (names != null && names.Count > 0)
                {
                    // The range text must have the form from:to, since without a colon the [1]
                    // index is out of range. Each side is matched to the closest band name.
                    int fromIndex = workflowInfo.BandNames!.ClosestIndexOfThrowOutsideTolerance(_rangeParameter.Text.Split(':')[0]);
                    int toIndex = workflowInfo.BandNames!.ClosestIndexOfThrowOutsideTolerance(_rangeParameter.Text.Split(':')[1]);
                    // The range is inclusive, so indices 3 and 7 give 3,4,5,6,7. If toIndex is
                    // more than one below fromIndex, Enumerable.Range throws on the negative
                    // count. The same array is set on both the holder and this descriptor.
                    ModelHolder.IncIdxArray = IncIdxArray = Enumerable.Range(fromIndex, toIndex - fromIndex + 1).ToArray();
                }
            }

            // Perform uses this cached value with a null-forgiving operator, so it relies on Init
            // having run.
            _analyse = Analyse;
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            _modelFrames = framesAndRefs.Frames.ModelFrameArray(_analyse!, _modelFrames);

            var numPeaks = _numPeaksParameter.ValueInt;
            var resultLists = new List<MwlRecord>[numPeaks];
            for (int i = 0; i < numPeaks; i++)
            {
                resultLists[i] = new List<MwlRecord>(spatialObject.PixelCount);
            }

            spatialObject.ForEveryPixelWithZ((x, y, _) =>
            {
                if (y < _modelFrames.Length)
                {
                    var frame = _modelFrames[y];
                    if (frame != null)
                    {
                        for (int i = 0; i < numPeaks; i++)
                        {
                            // y selects the frame and x the pixel; slots 2i and 2i+1 hold peak i's
                            // value and its wavelength.
                            var value = frame[(WavelengthIndex)(i * 2), (PixelIndex)x];
                            var wavelength = frame[(WavelengthIndex)(i * 2 + 1), (PixelIndex)x];

                            // Zero or negative values are left out, so pixels without the peak do
                            // not shift the median.
                            if (value > 0)
                            {
                                resultLists[i].Add(new MwlRecord(value, wavelength));
                            }
                        }
                    }
                }
            });

            var outputList = new float[numPeaks * 2];
            for (int i = 0; i < numPeaks; i++)
            {
                var resultList = resultLists[i];
                if (resultList.Count > 0)
                {
                    resultList.Sort(_comparator);
                    // Count / 2 picks the upper middle for even counts. Wavelengths 500, 510, 520,
                    // 530 yield the record at index 2 (520), together with that record's own
                    // value.
                    var entry = resultList[resultList.Count / 2];
                    outputList[i * 2] = entry.Value;
                    outputList[i * 2 + 1] = entry.Wavelength;
                }
                else
                {
                    outputList[i * 2] = 0;
                    // A peak with no positive pixels reports value 0 and wavelength -1.
                    outputList[i * 2 + 1] = -1;
                }

            }
            return outputList;
        }

        /// <summary>
        /// Returns the first record of the most frequent wavelength, preferring the larger
        /// wavelength on ties. GroupBy keeps source order inside each group, and an empty list
        /// makes First throw.
        /// </summary>
        public static MwlRecord FindDominantFeature(List<MwlRecord> resultList)
        {
            var feature = resultList
                .GroupBy(r => r.Wavelength)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Key)
                .First()
                .First();
            return feature;
        }

        public override void AddObjectModes(ISet<ObjectMode> modes, int index)
        {
            modes.Add(ObjectMode.Averages);
        }

        public override bool HasResult(int index)
        {
            // A result and a thumbnail are reported for every output index.
            return true;
        }

        public override bool HasThumbnail(int index)
        {
            return true;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            ModelHolder?.CleanUp();
            // Dropping the reference after cleaning it leaves Init to create a fresh holder.
            ModelHolder = null;
        }

        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new MwlDescriptor(this);
            }

            public override string Name => "MwlDescriptor";
        }

        public record MwlRecord(float Value, float Wavelength);

        public class MwlComparator : IComparer<MwlRecord>
        {
            public int Compare(MwlRecord? x, MwlRecord? y)
            {
                // Orders by wavelength, then by value; Perform's median pick depends on this
                // order.
                var d = x!.Wavelength.CompareTo(y!.Wavelength);
                if (d != 0) return d;

                return x!.Value.CompareTo(y!.Value);
            }
        }
    }
}
