/*
 * Assigns each sample a grid position among the sibling samples of its parent. Perform builds one
 * SpatialObjectGrid per parent from the bounding boxes of all its children, caches it on the
 * parent, and maps the sample's center point to the nearest column band and row band. Overlapping
 * box extents along each axis are merged into bands, and bands much narrower than average are
 * dropped. The outputs are the 1-based row-major index, column-major index, row number and column
 * number.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor
{
    public class IndexOrderDescriptor : AbstractDescriptor
    {
        private readonly NumberParameter tolerateParameter;

        public IndexOrderDescriptor(AbstractDescriptorInfo info) : base(info)
        {
            // Tolerance is given in percent and Perform divides it by 100, so the default 50 drops
            // bands narrower than half the average band width.
            AddParameter(tolerateParameter = new NumberParameter("tolerate", 50));
            AddOutput("row-majorOrder");
            AddOutput("column-majorOrder");
            AddOutput("rowNumber");
            AddOutput("columnNumber");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
        }

        public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
        {
            Sample parent = sample.Parent;
            // The grid is stored on the parent, so it is built once from all children and reused
            // for every sibling. A changed tolerate value has no effect on a parent that already
            // holds a grid.
            SpatialObjectGrid grid = parent.SampleGrid ??= 
                new SpatialObjectGrid(parent, tolerateParameter.GetValueFloat() / 100);
            var rowCol = grid.GetGrid(sample.SpatialObject.CenterPoint);
            int rowMajorOrder = grid.GetRowMajorIndex(rowCol);
            int columnMajorOrder = grid.GetColumnMajorIndex(rowCol);
            // Band indices are zero-based; adding 1 makes row and column numbers start at 1, like
            // the two order indices.
            int rowNumber = rowCol.row + 1;
            int columnNumber = rowCol.column + 1;
            return [rowMajorOrder, columnMajorOrder, rowNumber, columnNumber];
        }

        public class SpatialObjectGrid
        {
            public int Rows => _rows.Count;

            public int Columns => _columns.Count;

            private readonly List<MinMax> _columns = [];
            private readonly List<MinMax> _rows = [];

            public SpatialObjectGrid(Sample parent, float tolerate = 0.5f)
            {
                for (int i = 0; i < parent.ChildCount; i++)
                {
                    var bounds = parent.GetChild(i).SpatialObject.BoundingBox;
                    GetOrCreateGrid(_columns, bounds.X, bounds.X + bounds.Width);
                    GetOrCreateGrid(_rows, bounds.Y, bounds.Y + bounds.Height);
                }
                // Pruning waits until every box is merged, because the average width depends on
                // the final set of bands.
                Analyse(_columns, tolerate);
                Analyse(_rows, tolerate);
            }

            public SpatialObjectGrid(RtObjectIdentificationHelper.RtIdentifiedObjectList list, float tolerate = 0.5f)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var bounds = list[i].BoundingBox;
                    GetOrCreateGrid(_columns, bounds.X, bounds.X + bounds.Width);
                    GetOrCreateGrid(_rows, bounds.Y, bounds.Y + bounds.Height);
                }
                Analyse(_columns, tolerate);
                Analyse(_rows, tolerate);
            }

            private static void Analyse(List<MinMax> list, float tolerate)
            {
                if (list.Count == 0)
                {
                    return;
                }
                int sum = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    sum += list[i].Abs;
                }
                // sum / Count is integer division and happens before scaling. Widths 10, 12 and 2
                // give 24 / 3 = 8, times 0.5 is 4, so the band of width 2 is removed.
                float tolerance = sum / list.Count * tolerate;
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i].Abs < tolerance)
                    {
                        list.RemoveAt(i);
                    }
                }
            }

            private static void GetOrCreateGrid(List<MinMax> list, int min, int max)
            {
                for (var i = 0; i < list.Count; i++)
                {
                    MinMax q = list[i];
                    // Bands are compared at their quarter points. Against a band 0..100 (Left 25,
                    // Right 75), a box 10..20 ends at or before 25 and is inserted before it. A
                    // box 60..130 starts at or before 75 and widens the band to 0..130. A box
                    // 80..150 moves on to the next band or is appended.
                    if (max <= q.Left)
                    {
                        list.Insert(i, new MinMax(min, max));
                        return;
                    }
                    if (min <= q.Right)
                    {
                        q.Set(Math.Min(q.Min, min), Math.Max(q.Max, max));
                        return;
                    }
                }
                list.Add(new MinMax(min, max));
            }

            public (int column, int row) GetGrid(RtPixelFloat centerPoint)
            {
                var column = GetGrid(_columns, centerPoint.X);
                var row = GetGrid(_rows, centerPoint.Y);
                return (column, row);
            }

            private static int GetGrid(List<MinMax> list, float center)
            {
                // An empty band list yields 0. On equal distances the first band wins, because the
                // comparison is strict.
                int closest = 0;
                int diff = int.MaxValue;
                for (int i = 0; i < list.Count; i++)
                {
                    // The distance is truncated to int, so offsets under one pixel count as equal.
                    int d = (int)Math.Abs(list[i].Center - center);
                    if (d < diff)
                    {
                        diff = d;
                        closest = i;
                    }
                }
                return closest;
            }

            /// <summary>
            /// With 3 columns and 2 rows, zero-based row 1, column 2 gives row-major 1*3+2+1 = 6
            /// and column-major 2*2+1+1 = 6.
            /// </summary>
            public int GetRowMajorIndex((int column, int row) grid) => grid.row * Columns + grid.column + 1;
            public int GetColumnMajorIndex((int column, int row) grid) => grid.column * Rows + grid.row + 1;
        }

        private class MinMax
        {
            public int Min;
            public int Max;
            public int Left;
            public int Center;
            public int Right;

            public MinMax(int min, int max)
            {
                Set(min, max);
            }

            public void Set(int min, int max)
            {
                Min = min;
                Max = max;
                // Abs / 4 uses integer division. Min 0, Max 10 gives 2, so Left 2, Center 4 and
                // Right 6; Center is not always the exact midpoint.
                var eigth = Abs / 4;
                Left = Min + eigth;
                Center = Left + eigth;
                Right = Center + eigth;
            }

            public int Abs => Max - Min;
        }

        public class Info : AbstractDescriptorInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new IndexOrderDescriptor(this);
            }

            public override string Name => "IndexOrder";
        }
    }
}
