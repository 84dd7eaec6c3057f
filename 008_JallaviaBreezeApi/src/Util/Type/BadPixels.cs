/*
 * Repairs known defective sensor pixels in a frame or matrix by replacing each one with a
 * distance-weighted blend of two pixels in the same column, one above it and one below. The
 * constructor turns the raw bad-pixel list into precomputed interpolation entries once, so each
 * Apply call is just a loop of two reads and one write per entry. Enumeration, Count and
 * ToBadPixelArray still work on the full raw list, including pixels that got no entry. A failure
 * while patching a Frame is logged and turns IsApply off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NLog;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.Util.Type
{
    public class BadPixels : IEnumerable<ZalneTiaHelper.BadPixel>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Interpolation data for one bad pixel: the target position, the two source rows, their
        /// distances from the target row, and the reciprocal of the sum of those distances.
        /// </summary>
        private readonly struct BadPixelApplyEntry
        {
            public readonly int X;
            public readonly int Y;
            public readonly int YUp;
            public readonly int YDown;
            public readonly int DyUp;
            public readonly int DyDown;
            public readonly float InvScale;

            public BadPixelApplyEntry(int x, int y, int yUp, int yDown)
            {
                X = x;
                Y = y;
                YUp = yUp;
                YDown = yDown;
                DyUp = Math.Abs(y - yUp);
                DyDown = Math.Abs(yDown - y);
                var sum = (float)DyUp + (float)DyDown;
                // A zero sum means both source rows equal the target row; InvScale stays 0 and
                // BuildApplyEntries drops the entry.
                InvScale = sum != 0 ? 1.0f / sum : 0;
            }
        }

        private readonly List<ZalneTiaHelper.BadPixel> _list;
        private readonly BadPixelApplyEntry[] _applyEntries;
        private bool _apply = true;

        public BadPixels(List<ZalneTiaHelper.BadPixel> list, bool apply = true)
        {
            _list = list;
            _apply = apply;
            _applyEntries = BuildApplyEntries(_list);
        }

        public int Count => _list.Count;

        public bool IsEmpty()
        {
            return _list.Count == 0;
        }

        public bool IsApply()
        {
            // True only when there are bad pixels, the constructor flag was set, and no Frame
            // repair has failed since.
            return !IsEmpty() && _apply;
        }

        public IEnumerator<ZalneTiaHelper.BadPixel> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        
        public int[] ToBadPixelArray(int spatialSize)
        {
            var array = new int[_list.Count];
            for (int i = 0; i < _list.Count; ++i)
            {
                ZalneTiaHelper.BadPixel pixel = _list[i];
                // Row-major linear index, shifted to start at 1: X=3, Y=2 with spatialSize 10
                // gives 24.
                array[i] = pixel.Y * spatialSize + pixel.X + 1;
            }
            return array;
        }
        
        public void Apply(Frame frame)
        {
            try
            {
                for (int i = 0; i < _applyEntries.Length; ++i)
                {
                    ref readonly var entry = ref _applyEntries[i];
                    float valueUp = frame[entry.YUp, entry.X];
                    float valueDown = frame[entry.YDown, entry.X];
                    // Each neighbour is weighted by the other one's distance, so the nearer row
                    // counts more: Y=5, YUp=3, YDown=6 gives DyUp 2, DyDown 1, InvScale 1/3, and
                    // the result (up*1 + down*2)/3.
                    float newValue = (valueUp * entry.DyDown + valueDown * entry.DyUp) * entry.InvScale;
                    frame[entry.Y, entry.X] = newValue;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Cannot apply bad pixels");
                // The flag never returns to true, so IsApply reports false from this point on.
                _apply = false;
            }
        }
        
        /// <summary>
        /// Same interpolation as the Frame overload, but exceptions reach the caller instead of
        /// being logged.
        /// </summary>
        public void Apply(FloatMatrix matrix)
        {
            for (int i = 0; i < _applyEntries.Length; ++i)
            {
                ref readonly var entry = ref _applyEntries[i];
                float valueUp = matrix[entry.YUp, entry.X];
                float valueDown = matrix[entry.YDown, entry.X];
                float newValue = (valueUp * entry.DyDown + valueDown * entry.DyUp) * entry.InvScale;
                matrix[entry.Y, entry.X] = newValue;
            }
        }

        private static BadPixelApplyEntry[] BuildApplyEntries(List<ZalneTiaHelper.BadPixel> list)
        {
            var entries = new List<BadPixelApplyEntry>(list.Count);
            for (int i = 0; i < list.Count; ++i)
            {
                ZalneTiaHelper.BadPixel pixel = list[i];
                int yUp = pixel.YUp;
                int yDown = pixel.YDown;

                // A negative row is treated as absent. When only one neighbour is present, both
                // rows point to it, the weights become equal and the pixel simply takes that row's
                // value. A pixel with neither neighbour gets no entry.
                if (yUp < 0 && yDown >= 0)
                    yUp = yDown;
                else if (yDown < 0 && yUp >= 0)
                    yDown = yUp;
                else if (yUp < 0 && yDown < 0)
                    continue;

                var entry = new BadPixelApplyEntry(pixel.X, pixel.Y, yUp, yDown);
                if (entry.InvScale > 0)
                    entries.Add(entry);
            }

            return entries.ToArray();
        }
    }
}
