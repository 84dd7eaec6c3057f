/*
 * Selects a fixed-size window centred on the mass centre of the base area and returns the base
 * area's pixels inside that window as one object. Init reads the window size from the "width" and
 * "height" parameters and caches it with its halves, so it must run before Perform. The mass
 * centre and the window are handled in coordinates relative to the bounding box. Pixels are
 * shifted back to image coordinates only when added to the object.
 */
using System.Drawing;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial
{
    public class MassCenterSegmentation : AbstractSegmentation
    {
        private readonly NumberParameter _widthParameter;
        private readonly NumberParameter _heightParameter;
        
        private int _width;
        private int _height;
        /// <summary>
        /// Halves are kept as floats so odd sizes centre correctly: width 5 gives 2.5, and a mass
        /// centre at x = 10.0 gives startX = (int)7.5 = 7, so the window spans columns 7 to 11.
        /// </summary>
        private float _halfWidth;
        private float _halfHeight;
        
        
        public MassCenterSegmentation(AbstractSegmentationInfo info) : base(info)
        {
            AddParameter(_widthParameter = new NumberParameter("width", 0));
            AddParameter(_heightParameter = new NumberParameter("height", 0));
            
            AddOutput("value");
        }

        public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
        {
            base.Init(workflow, workflowInfo, node, holder);
            
            _width = _widthParameter.ValueInt;
            _halfWidth = _width / 2f;

            _height = _heightParameter.ValueInt;
            _halfHeight = _height / 2f;
        }

        public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
        {
            SpatialObjectList objectList = new SpatialObjectList();

            RtRectangle bounds = baseArea.BoundingBox;

            bool[,] pixels = baseArea.PixelPresence();
            
            PointF massCenter = AxisPercentageSegmentation.CalculateMassCenter(pixels, bounds.Width, bounds.Height);
            // The cast truncates toward zero, so a start of -2.5 becomes -2; window cells outside
            // the box are skipped by the checks below.
            int startX = (int)(massCenter.X - _halfWidth);
            int startY = (int)(massCenter.Y - _halfHeight);

            RtIdentifiedObject rtObject = new(0);

            for (int y = 0; y < _height; y++)
            {
                int yCurr = startY + y;
                if (yCurr < 0 || yCurr >= bounds.Height)
                {
                    continue;
                }

                for (int x = 0; x < _width; x++)
                {
                    int xCurr = startX + x;
                    if (xCurr < 0 || xCurr >= bounds.Width)
                    {
                        continue;
                    }

                    // The presence array is indexed as [x, y]; window cells where the base area
                    // has no pixel are left out.
                    if (!pixels[xCurr, yCurr])
                    {
                        continue;
                    }

                    rtObject.Add(xCurr + bounds.X, yCurr + bounds.Y, 1);
                }
            }

            // The object is added even with no points, which is the case with the default width
            // and height of 0, where the loops do not run.
            rtObject.AnalyseObject(ObjectModes, false);
            objectList.Add(rtObject);
            
            return objectList;
        }

        public class Info : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction()
            {
                return new MassCenterSegmentation(this);
            }

            public override string Name => typeof(MassCenterSegmentation).Name;
        }
    }
}
