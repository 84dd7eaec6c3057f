/*
 * Splits a continuous stream of frame stacks into measurements, one detected object at a time.
 * Each incoming stack is first run through the sample-detection segmentation, which fills the
 * shared `_sampleInLine` with that line's sample pixels. A two-state machine then asks the
 * measurement strategy whether to start, extend or stop a measurement. On a stop it returns an
 * ended record that holds the collected stacks, optionally cut to the object's base area. Partial
 * objects carry their trailing stacks into the next measurement, and a configured overlap re-feeds
 * the last stacks into the next start. Frame stack lifetimes are managed through usage counts that
 * are raised whenever a stack is kept for later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime;

public class RtObjectIdentification
{
    private readonly IRealtimeSampleDetectionSegmentation _sampleDetectionSegmentation;
    private readonly SampleInLine _sampleInLine = new SampleInLine(0);
    private readonly int _maxLines;
    private State _inMeasurementOrNot = State.NotInMeasurement;
    private long _frameNumber;
    private RtFrameStackList _overlappingFramesStacks = new RtFrameStackList();
    private FrameStacksAndSamplePixelCount _currentFrameStacks;

    public RtObjectIdentification(RtWorkflow workflow, WorkflowInfo workflowInfo, IMeasurementStrategy measurementStrategy)
    {
        _sampleDetectionSegmentation = GetSampleDetectionSegmentation(workflow, workflowInfo);
        _maxLines = workflow.MaxLines;
        // With continuous frame counting and a non-zero overlap, the caller's strategy is replaced
        // by one that identifies objects, configured with the workflow's minimum pixel count.
        if (workflowInfo.FrameCountContinuously && _sampleDetectionSegmentation.Overlap > 0)
        {
            MeasurementStrategy = new ByObjectIdentificationMeasurementStrategy(workflow.MinPixels);
        }
        else
        {
            MeasurementStrategy = measurementStrategy;
        }
    }

    /// <summary>
    /// Fallback used when the workflow supplies no segmentation: the line is left as reset, and
    /// both the minimum area and the overlap are zero. The clone returns the same instance because
    /// it holds no state.
    /// </summary>
    private class RealtimeSampleDetectionNoSegmentation : IRealtimeSampleDetectionSegmentation
    {
        public void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line)
        {
        }

        public IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, Entry.Tree.FunctionTree.FunctionTreeNode node)
        {
            return this;
        }

        public int MinArea => 0;

        public int Overlap => 0;
    }

    private static IRealtimeSampleDetectionSegmentation GetSampleDetectionSegmentation(RtWorkflow workflow, WorkflowInfo workflowInfo)
    {
        var realtimeSampleDetectionSegmentation = workflow.SampleDetectionSegmentation(workflowInfo);
        if (realtimeSampleDetectionSegmentation is not null)
        {
            return realtimeSampleDetectionSegmentation;
        }

        return new RealtimeSampleDetectionNoSegmentation();
    }

    public IMeasurementStrategy MeasurementStrategy { get; private set; }

    public interface IMeasurementEndInformation
    {
        bool MeasurementEnded { get; }
        RtFrameStackList FrameStackList { get; }
        long FrameNumber { get; }
        ISpatialObject? BaseArea { get; }
    }

    public class MeasurementEndInformationEnded : IMeasurementEndInformation
    {
        /// <summary>
        /// Builds the result of a finished measurement. With a base area, the frame number is
        /// shifted to the area's first line; for example, frame 1000 with area Y 12 gives 1012. The
        /// stack list is reduced to the area's lines. Overlapping-frame info and camera id come
        /// from the full list, and the camera id is -1 when it is empty.
        /// </summary>
        public MeasurementEndInformationEnded(FrameStacksAndSamplePixelCount currentFrameStacks, long frameNumber, ISpatialObject? baseArea, bool cropImage)
        {
            FrameNumber = frameNumber;
            if (baseArea != null)
            {
                FrameNumber += baseArea.BoundingBox.Y;
                FrameStackList = GetFrameStackWithinAndAdjustBaseArea(baseArea, currentFrameStacks.FrameStacks);

                // The crop box is read after the base area was moved into the reduced list's
                // coordinates.
                if (cropImage)
                {
                    var boundingBox = baseArea.BoundingBox;
                    FrameStackList.BoundingBox = new SkiaSharp.SKRect
                    {
                        Location = new SkiaSharp.SKPoint(boundingBox.X, boundingBox.Y),
                        Size = new SkiaSharp.SKSize(boundingBox.Width, boundingBox.Height),
                    };
                }
            }
            else
            {
                FrameStackList = currentFrameStacks.FrameStacks;
            }

            FrameStackList.OverlappingFrames = currentFrameStacks.FrameStacks.OverlappingFrames;
            BaseArea = baseArea;
            CameraId = currentFrameStacks.FrameStacks.GetFirstOrNull()?.CameraId ?? -1;
        }

        /// <summary>
        /// Copies the stacks from the area's Y through Y + Height inclusive, clamped to the list
        /// length; for example, Y 3, Height 4 and 20 stacks gives indices 3 to 7. It then shifts
        /// the area up by Y so its coordinates index the new list. The cast requires the base area
        /// to be an `RtIdentifiedObject` whenever Y &gt; 0.
        /// </summary>
        private static RtFrameStackList GetFrameStackWithinAndAdjustBaseArea(ISpatialObject baseArea, IList<RtFrameStack> frameStacks)
        {
            var baseAreaBoundingBox = baseArea.BoundingBox;
            var (start, end) = (baseAreaBoundingBox.Y, Math.Min(baseAreaBoundingBox.Y + baseAreaBoundingBox.Height + 1, frameStacks.Count));
            var frameStackList = new RtFrameStackList();

            for (var i = start; i < end; i++)
            {
                frameStackList.Add(frameStacks[i]);
            }

            if (baseAreaBoundingBox.Y > 0)
            {
                ((RtIdentifiedObject)baseArea).DecreaseY(baseAreaBoundingBox.Y);
                baseAreaBoundingBox.Y = 0;
            }

            return frameStackList;
        }

        public bool MeasurementEnded => true;
        public RtFrameStackList FrameStackList { get; }
        public long FrameNumber { get; }
        public ISpatialObject? BaseArea { get; }
        public int CameraId { get; }
    }

    /// <summary>
    /// Placeholder for "no measurement ended". Callers must check `MeasurementEnded` before reading
    /// `FrameStackList`, which throws.
    /// </summary>
    public class MeasurementEndInformationContinue : IMeasurementEndInformation
    {
        public bool MeasurementEnded => false;
        public RtFrameStackList FrameStackList => throw new System.Exception("No frame stack list for measurement end status 'continue'");
        public long FrameNumber => 0;
        public ISpatialObject? BaseArea => null;
        public int CameraId => 0;
    }

    /// <param name="frameStack">the frame stack to process</param>
    /// <param name="forceEndMeasurement">if 'true' the current measurement (if in measurement) is to be ended.
    /// This is done after the frame stack is applied to the current frame stack list.
    /// </param>
    /// <returns>information about the measurement (see 'IMeasurementEndInformation')</returns>
    public IMeasurementEndInformation ApplyFrameAndReturnMeasurementEnd(RtFrameStack frameStack, bool forceEndMeasurement)
    {
        // The single `SampleInLine` is reused for every frame, so it must be resized and cleared
        // before the segmentation counts into it.
        _sampleInLine.UpdateSizeAndReset(frameStack.Width.Value);
        _sampleDetectionSegmentation.PixelCountWithSampleInLine(frameStack, _sampleInLine);

        if (_inMeasurementOrNot == State.NotInMeasurement)
        {
            // Not in measurement start measurement if 'ShouldStartMeasurement'
            if (MeasurementStrategy.ShouldStartMeasurement(_sampleInLine, _maxLines))
            {
                _inMeasurementOrNot = State.InMeasurement;
                // Stacks kept from the previous measurement's overlap come first, so
                // `_frameNumber` is taken from index 0, which may be an overlap stack rather than
                // the new one.
                _currentFrameStacks = new FrameStacksAndSamplePixelCount(frameStack, _sampleInLine, _overlappingFramesStacks, _sampleDetectionSegmentation.Overlap);
                _frameNumber = _currentFrameStacks.FrameStacks[0].FrameNumber;
            }
            else
            {
                // Frames outside any measurement are not kept, so they are released immediately.
                frameStack.ReleaseFrames();
            }
        }
        else
        {
            // Is currently in a measurement, continue until 'ShouldStopMeasurement'
            _currentFrameStacks.Add(frameStack, _sampleInLine);
            // A forced end is applied only after the current stack has been added.
            if (MeasurementStrategy.ShouldStopMeasurement(_maxLines, _currentFrameStacks, _sampleInLine, _sampleDetectionSegmentation.MinArea) || forceEndMeasurement)
            {
                var baseArea = MeasurementStrategy.BaseArea;
                var isPartial = MeasurementStrategy.IsPartial;
                var partialOffsetY = 0;
                // A partial end stays in measurement, because the rest of the stacks already
                // belong to the next object.
                if (isPartial)
                {
                    partialOffsetY = baseArea.BoundingBox.Y;
                }
                else
                {
                    _inMeasurementOrNot = State.NotInMeasurement;
                }

                if (MeasurementStrategy.IsValidMeasurement(_currentFrameStacks, _sampleDetectionSegmentation.MinArea))
                {
                    // apply measurement start to the following measurement
                    MeasurementStrategy.Applied();

                    // Built before `_currentFrameStacks` is replaced, so the ended record keeps
                    // the full list of this measurement.
                    var measurementEndInformation = new MeasurementEndInformationEnded(_currentFrameStacks, _frameNumber, baseArea, MeasurementStrategy.CropImage);

                    if (isPartial)
                    {
                        var nextObjectStartLine = MeasurementStrategy.GetNextObjectStartLine();
                        // Rebuilds the list from the next object's start line; stacks before the
                        // base area are released.
                        _currentFrameStacks = new FrameStacksAndSamplePixelCount(_currentFrameStacks, partialOffsetY, nextObjectStartLine);

                        // The carried stacks end with this one, so the first is Count - 1 lines back.
                        _frameNumber = frameStack.FrameNumber - _currentFrameStacks.Count + 1;
                    }
                    else if (_sampleDetectionSegmentation.Overlap > 0)
                    {
                        // Holds the last `Overlap` stacks, with raised usage, so the next
                        // measurement can start with them.
                        _overlappingFramesStacks = _currentFrameStacks.CreateOverlap(_sampleDetectionSegmentation.Overlap);
                    }

                    return measurementEndInformation;
                }

                // An invalid measurement discards its frames and the strategy state; the caller
                // only sees a continue.
                _currentFrameStacks.ReleaseFrames();
                MeasurementStrategy.Release();
            }
        }

        return new MeasurementEndInformationContinue();
    }

    /// <summary>
    /// Reports the running measurement as ended if it is valid, without changing state or releasing
    /// frames.
    /// </summary>
    public IMeasurementEndInformation ForceMeasurementEnd()
    {
        if (_inMeasurementOrNot == State.InMeasurement && MeasurementStrategy.IsValidMeasurement(_currentFrameStacks, _sampleDetectionSegmentation.MinArea))
        {
            return new MeasurementEndInformationEnded(_currentFrameStacks, _frameNumber, MeasurementStrategy.BaseArea, MeasurementStrategy.CropImage);
        }

        return new MeasurementEndInformationContinue();
    }

    private enum State
    {
        NotInMeasurement,
        InMeasurement
    }


    /// <summary>
    /// Accumulates the stacks of one measurement together with the running total of sample pixels;
    /// each stack also stores its own line count.
    /// </summary>
    public class FrameStacksAndSamplePixelCount
    {
        public readonly RtFrameStackList FrameStacks = new();
        public int TotalPixelCountWithSample;

        /// <summary>
        /// The overlap stacks are prepended, but only the new line's count goes into the total.
        /// </summary>
        public FrameStacksAndSamplePixelCount(RtFrameStack frameStack, SampleInLine line, RtFrameStackList overlappingFramesStacks, int overlap)
        {
            FrameStacks.AddRange(overlappingFramesStacks);
            FrameStacks.OverlappingFrames = overlap;
            FrameStacks.Add(frameStack);
            frameStack.PixelCountWithSample = line.Count;
            TotalPixelCountWithSample = line.Count;
        }

        /// <summary>
        /// Carry-over for a partial object. For example, with base start 2, next start 10 and 14
        /// stacks, stacks 0 and 1 lose one usage, and stacks 10 to 13 gain one, are copied and have
        /// their counts summed.
        /// </summary>
        public FrameStacksAndSamplePixelCount(FrameStacksAndSamplePixelCount copy, int baseAreaStartLine, int nextObjectStartLine)
        {
            // release frame stacks before baseAreaStartLine
            for (var i = 0; i < baseAreaStartLine; i++)
            {
                copy.FrameStacks[i].DecreaseUsage(1);
            }

            // copy frame stack not used for the current measurement because of a partial object separation
            for (int i = nextObjectStartLine; i < copy.FrameStacks.Count; i++)
            {
                var frameStack = copy.FrameStacks[i];
                TotalPixelCountWithSample += frameStack.PixelCountWithSample;
                frameStack.IncreaseUsage(1);
                FrameStacks.Add(frameStack);
            }
        }

        public void Add(RtFrameStack frameStack, SampleInLine line)
        {
            FrameStacks.Add(frameStack);
            frameStack.PixelCountWithSample = line.Count;
            TotalPixelCountWithSample += frameStack.PixelCountWithSample;
        }

        public void ReleaseFrames()
        {
            FrameStacks.ReleaseFrameStacks(steps: 1);
        }

        public int Count => FrameStacks.Count;

        /// <summary>
        /// Takes the last min(overlap, Count) stacks in order; for example, overlap 3 with 10
        /// stacks gives indices 7, 8 and 9. Raising usage keeps them alive after this measurement's
        /// frames are released.
        /// </summary>
        public RtFrameStackList CreateOverlap(int overlap)
        {
            var overlappingStacks = new RtFrameStackList();
            var firstOverlap = Math.Min(overlap, FrameStacks.Count);
            for (var i = 0; i < firstOverlap; i++)
            {
                var frameStack = FrameStacks[FrameStacks.Count - firstOverlap + i];
                frameStack.IncreaseUsage(1);
                overlappingStacks.Add(frameStack);
            }

            return overlappingStacks;
        }
    }
}
