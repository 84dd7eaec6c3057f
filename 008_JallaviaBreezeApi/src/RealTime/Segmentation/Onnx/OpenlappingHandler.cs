/*
 * Stitches detections across consecutive frame stacks whose last OverlappingFrames rows repeat.
 * Objects that start inside the overlap band and reach the bottom of the stack are shifted up by
 * the band's start row and held back until the next call. On that call each held object is
 * replaced by a new detection that overlaps it by more than half, or re-added if there is none.
 * Because the held objects carry over between calls, one instance must see the stacks in order.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.ONNX
{
    public class OpenlappingHandler
    {
        /// <summary>
        /// Objects held from the previous call, already shifted into the next stack's coordinates.
        /// </summary>
        private readonly List<ISpatialObject> overlappingObjects = [];
        private readonly List<ISpatialObject> noneOverlappingObjects = [];

        public void Handle(RtFrameStackList frameStacks, SpatialObjectList analysedObjectList)
        {
            // With no overlap, the held objects stay untouched for a later call.
            if (frameStacks.OverlappingFrames == 0)
            {
                return;
            }

            noneOverlappingObjects.Clear();

           
            // Example: Count 100 and OverlappingFrames 20 give a band starting at row 80.
            int overlappingFrame = frameStacks.Count - frameStacks.OverlappingFrames;
            foreach (var overlappingObject in overlappingObjects)
            {
                bool merged = false;
                for (int i = analysedObjectList.Count - 1; i >= 0; i--)
                {
                    var obj = analysedObjectList[i];
                    // The first match scanning from the end wins; the new detection is kept and
                    // the held one is dropped.
                    if (overlappingObject.BoundingBox.OverlapPercentage(obj.BoundingBox) > 0.5)
                    {
                        merged = true;
                        noneOverlappingObjects.Add(obj);
                        analysedObjectList.RemoveAt(i);
                        break;
                    }
                }

                if (!merged)
                {
                    noneOverlappingObjects.Add(overlappingObject);
                }
            }
            
            overlappingObjects.Clear();

            for (int i = analysedObjectList.Count - 1; i >= 0; i--)
            {
                var obj = analysedObjectList[i];

                // An object with Y 85 and YMax 98 qualifies because |100-98| < 5; it becomes Y 5.
                // Such objects must be RtIdentifiedObject for the casts below.
                if (obj.BoundingBox.Y >= overlappingFrame)
                {
                    if ((Math.Abs(frameStacks.Count - obj.BoundingBox.YMax) < 5))
                    {
                        obj.BoundingBox.Y -= overlappingFrame;
                        ((RtIdentifiedObject)obj).PointList.Translate(0, -overlappingFrame);
                        obj.Path.DecreaseY(overlappingFrame);

                        overlappingObjects.Add((RtIdentifiedObject)obj);
                        analysedObjectList.RemoveAt(i);
                    }
                }
            }

            // Matched and unmatched objects are appended only after the band scan, so they are not
            // held back again in this call.
            analysedObjectList.AddRange(noneOverlappingObjects);
        }
    }
}
