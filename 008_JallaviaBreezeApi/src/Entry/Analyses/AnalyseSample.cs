/*
 * Decides how a sample's measurement is included in an analysis, using include and test index
 * lists and a segmentation level. SampleIncluded2 compares the sample's segmentation level with
 * the stored level. At the same level it checks the sample's own index. One level above it counts
 * the sample's children. Any other level yields None.
 */
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Analyses
{
    public class AnalyseSample
    {
        public enum SampleIncluded
        {
            None,
            PartialTrain,
            AllTrain,
            PartialTest,
            AllTest,
            PartialBoth,
        }

        private readonly UidIndex.UidIndexList includeList;
        private readonly UidIndex.UidIndexList testList;
        /// <summary>
        /// The segmentation level the include and test lists refer to.
        /// </summary>
        private readonly int level;

        public AnalyseSample(Analyse analyse)
        {
            XmlNode node = null;
            includeList = UidIndex.Parse(node, "sample");
            testList = UidIndex.Parse(node, "test");
            level = ParseSegmentationLevel(node).Level;
        }

        /// <summary>
        /// Exactly one segmentation node is parsed. With zero or several, a default SegmentationUid
        /// is returned.
        /// </summary>
        public static SegmentationUid ParseSegmentationLevel(XmlNode xmlRoot)
        {
            IList<XmlNode> nodes = XmlParserHelper.GetNodeList(xmlRoot, "segmentation");
            if (nodes.Count == 1)
            {
                return new SegmentationUid(nodes[0]);
            }
            return new SegmentationUid();
        }


        public SampleIncluded SampleIncluded2(Measurement measurement, Sample sample)
        {
            var compLevel = sample.GetSegmentationLevel();
            var map = this.includeList.GetUidIndexSegMap(measurement.Uid);
            var testMap = this.testList.GetUidIndexSegMap(measurement.Uid);
            // Same level: the sample's own index in the include map decides. If it is also in the
            // test map the result is AllTest, otherwise AllTrain; if it is missing, the result is
            // None.
            if (compLevel == this.level)
            {
                var includeSegId = sample.SegmentationId;
                UidIndex idx = map.GetOrDefault(includeSegId);
                UidIndex idxTest = testMap.GetOrDefault(includeSegId);
                int i = sample.GetIndex(includeSegId);
                if (idx != null && idx.HasIndex(i))
                {
                    if (idxTest != null && idxTest.HasIndex(i))
                        return SampleIncluded.AllTest;
                    return SampleIncluded.AllTrain;
                }
            }
            else if (compLevel == this.level - 1)
            {
                int ok = 0;
                int test = 0;
                foreach (var child in sample.ChildList)
                {
                    var includeSegId = child.SegmentationId;
                    UidIndex idx = map.GetOrDefault(includeSegId);
                    UidIndex idxTest = testMap.GetOrDefault(includeSegId);
                    int i = child.GetIndex(includeSegId);
                    if (idx != null && idx.HasIndex(i))
                    {
                        ok++;
                        if (idxTest != null && idxTest.HasIndex(i))
                        {
                            test++;
                        }
                    }
                }
                if (ok > 0)
                {
                    if (ok == sample.ChildCount)
                    {
                        if (test == 0)
                            return SampleIncluded.AllTrain;
                        // Every child is included and every included child is test.
                        if (test == ok)
                            return SampleIncluded.AllTest;
                        return SampleIncluded.PartialBoth;
                    }
                    if (test == 0)
                        return SampleIncluded.PartialTrain;
                    // Some children are included, and all of those are test.
                    if (test == ok)
                        return SampleIncluded.PartialTest;
                    return SampleIncluded.PartialBoth;
                }
            }
            return SampleIncluded.None;
        }
    }
}
