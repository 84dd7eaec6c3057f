/*
 * Reports the ten classes that cover the most pixels of a spatial object in a classification
 * model's output, each as a class index plus its share of the pixels. Init caches the category
 * factor and its class groups. Perform counts the per-pixel class labels from the model frames,
 * folds each group's counts into its first class, sorts by count and writes the top ten into
 * twenty alternating class and percent outputs.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

public class DominantMineralDescriptor : AbstractModelDescriptor, IClassParameterDescriptorInterface
{
    public class Info : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new DominantMineralDescriptor(this);
        }

        public override string Name => "DominantMineral";
    }

    /// <summary>
    /// Pixel count for one class index; Number is mutable so counts can be added up in place and
    /// then sorted with the class index carried along.
    /// </summary>
    public record ClassNumber (int ClassIndex)
    {
        public int Number = 0;
    }
    public class ClassNumberComparator : IComparer<ClassNumber>
    {
        /// <summary>
        /// Orders by descending Number, so Array.Sort puts the most frequent class first;
        /// Array.Sort is not stable, so classes with equal counts can come out in either order.
        /// </summary>
        public int Compare(ClassNumber x, ClassNumber y)
        {
            return y.Number.CompareTo(x.Number);
        }
    }

    private readonly ClassNumberComparator _comparator = new ClassNumberComparator();
    private RtModelFrame[] _modelFrames;
    private CategoryFactor _category;
    private int[][] _group;

    public DominantMineralDescriptor(AbstractDescriptorInfo info)
        : base(info)
    {
        AddParameter(new NumberParameter("number", 0));

        // Outputs are interleaved: index 0 is dominant1Class, 1 is dominant1Percent, and so on up
        // to index 19, matching the layout Perform returns.
        for (int i = 1; i <= 10; i++)
        {
            AddOutput($"dominant{i.ToString()}Class");
            AddOutput($"dominant{i.ToString()}Percent");
        }
    }

    public override Analyse.ModelType ModelType => Analyse.ModelType.Classification;
    public override bool CalculatePixel => true;

    public override string AnalyseUidForHandler(int index)
    {
        // Odd indexes are the percentages, which get no analysis handler; only the class outputs
        // at even indexes use the base lookup.
        if (index % 2 != 0)
        {
            return null;
        }

        return base.AnalyseUidForHandler(index);
    }

    public override void Init(Entry.Workflows.RtWorkflow workflow, Entry.Workflows.WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _category = (CategoryFactor)CachedFactor;
        // Null when the factor is not grouped; otherwise indexed by class, with each group's other
        // members stored under its first class.
        _group = GroupedClassificationHelper.GetGroups(_category);
    }


    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // The previous array is passed in and the returned one is kept for the next call.
        _modelFrames = framesAndRefs.Frames.ModelFrameArray(CachedAnalyse, _modelFrames);

        ClassNumber[] numbers = new ClassNumber[_category.ClassCount];
        for (int i = 0; i < numbers.Length; i++)
        {
            numbers[i] = new ClassNumber(i);
        }

        // Each pixel's value at row y, column x of the frame is truncated to an int and used as a
        // class index, so it must lie in 0..ClassCount-1.
        spatialObject.ForEveryPixelWithZ((x, y, _) =>
        {
            numbers[(int)_modelFrames[y][0, x]].Number++;
        });
        
        if (_group != null)
        {
            for (int i = 0; i < _group.Length; i++)
            {
                int[] s = _group[i];
                if (s != null)
                {
                    // Member counts move onto the group's first class and are zeroed, so the group
                    // reports under one index; for example counts [5, 3, 2] with class 2 grouped
                    // under class 0 become [7, 3, 0].
                    for (int j = 0; j < s.Length; j++)
                    {
                        int k = s[j];
                        numbers[i].Number += numbers[k].Number;
                        numbers[k].Number = 0;
                    }
                }
            }
        }
        
        // Sorting comes only after folding, because the group table is indexed by the original
        // class order.
        Array.Sort(numbers,  _comparator);

        float[] result = new float[20];
        for (int i = 0; i < 10;  i++)
        {
            // With fewer than ten classes, or classes with no pixels, the remaining pairs stay 0,
            // 0. Continuing the example with 10 pixels, the result starts 0, 0.7, 1, 0.3, so the
            // percent is a fraction between 0 and 1.
            if (i < numbers.Length && numbers[i].Number > 0)
            {
                result[i * 2] = (numbers[i].ClassIndex);
                result[i * 2 + 1] = (float)(numbers[i].Number) / (float)spatialObject.PixelCount;
            }
        }
        

        return result;
    }

    public virtual CategoryFactor GetCategoryFactor(FunctionTreeNode node)
    {
        return (CategoryFactor)Factor(0);
    }

    public override bool HasThumbnail(int index) => false;

    public override string GetName(int index)
    {
        string name = GetOutputString(index);
        return StringHelper.FormatLabel(name);
    }
}
