/*
 * Defines the abstract frame model: a grid of Rows wavelength bands by Columns pixels, read and
 * written through a [band, pixel] indexer, with RowMajorFrame adding a flat index and RawFrame
 * building storage on top. Iteration is described by abstract enumerable and enumerator pairs, one
 * walking pixels and then the bands of each pixel, the other bands and then pixels, whose Current
 * returns a ref so samples can be changed in place. WavelengthSelection chooses bands for that
 * iteration, and IndexRanges packs an index list into runs of consecutive values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Frames
{
    public class WavelengthSelection
    {
        /// <summary>
        /// Left null by the parameterless constructor; AllWavelengths fills it with every band.
        /// </summary>
        public WavelengthIndex[] Wavelengths;

        public WavelengthSelection()
        {
        }

        /// <summary>
        /// Each int becomes a WavelengthIndex in the given order; duplicates are kept.
        /// </summary>
        public WavelengthSelection(IEnumerable<int> wavelengths)
        {
            Wavelengths = wavelengths.Select(w => new WavelengthIndex(w)).ToArray();
        }
    }

    public abstract class RowMajorFrame : Frame
    {
        protected RowMajorFrame(BandCount rows, LineWidth frameColumns, BandNames bandNames) : base(rows, frameColumns,
            bandNames)
        {
        }

        /// <summary>
        /// Flat access to the same samples; FloatFrame maps i to w*Columns + p.
        /// </summary>
        public abstract float this[int i] { get; set; }
    }

    public abstract class Frame
    {
        protected Frame(BandCount rows, LineWidth frameColumns, BandNames bandNames)
        {
            Rows = rows;
            Columns = frameColumns;
            BandNames = bandNames;
        }

        /**
         * Enumerate all pixels for all/selected frequencies.
         */
        public PixelFirstEnumerable IterateByPixel() => IterateByPixel(0, Columns.Value);
        public abstract PixelFirstEnumerable IterateByPixel(PixelIndex begin, PixelIndex end);

        /// <summary>
        /// Lists bands 0 to Rows-1 in order, the selection used when iterating by wavelength
        /// without one.
        /// </summary>
        protected WavelengthSelection AllWavelengths() => new()
            { Wavelengths = Enumerable.Range(0, Rows.Value).Select(w => new WavelengthIndex(w)).ToArray() };

        public WavelengthFirstEnumerable IterateByWavelength() => IterateByWavelength(AllWavelengths());
        public abstract WavelengthFirstEnumerable IterateByWavelength(WavelengthSelection wavelengthSelection);

        /// <summary>
        /// Rows has a protected setter, so a subclass can change the band count after construction,
        /// while Columns stays fixed.
        /// </summary>
        public BandCount Rows { get; protected set; }
        public LineWidth Columns { get; }
        /// <summary>
        /// Counts samples, not bytes; multiply by (int)DataType for bytes, as ToString does.
        /// </summary>
        public int FrameSize => Rows.Value * Columns.Value;
        public BandNames BandNames { get; }
        public abstract DataSize DataType { get; }


        private RgbBands _rgbBands;

        /// <summary>
        /// Computed once on first access and cached: band indices at a quarter, half and three
        /// quarters of Rows, truncated, so 10 bands give 2, 5 and 7.
        /// </summary>
        public RgbBands RgbBands
        {
            get
            {
                if (_rgbBands == null)
                {
                    var l = new List<int>();
                    for (var i = 0; i < 3; i++) l.Add((int)(Rows.Value / 4.0 * (i + 1)));
                    _rgbBands = new RgbBands(l);
                }

                return _rgbBands;
            }
        }


        /// <summary>
        /// Index into Frame as [Wavelength, Pixel]
        /// </summary>
        /// <param name="w">Wavelength</param>
        /// <param name="p">Pixel</param>
        public abstract float this[WavelengthIndex w, PixelIndex p] { get; set; }

        public override string ToString()
        {
            // (int)DataType is taken as bytes per sample.
            return $"{Columns.Value} pixels x {Rows.Value} wavelengths; {Columns.Value * Rows.Value * (int)DataType} bytes";
        }

        /// <summary>
        /// Offsets and count are in bytes, matching Buffer.BlockCopy in RawFrame.
        /// </summary>
        public abstract void WriteToBufferInRowMajorFormat(Array dst, int srcOffset, int dstOffset, int count);

        /// <summary>
        /// Writes the whole frame to the start of dst; offsets and count are in bytes, as the
        /// writers of raw files use them.
        /// </summary>
        public void WriteToBufferInRowMajorFormat(Array dst) => WriteToBufferInRowMajorFormat(dst, 0, 0, FrameSize * (int)DataType);
    }

    public abstract class PixelsForWavelengthEnumerator
    {
        protected PixelsForWavelengthEnumerator()
        {
        }

        /// <summary>
        /// Returns a reference, so assigning to Current changes the frame sample.
        /// </summary>
        public abstract ref float Current { get; }
        public abstract bool MoveNext();
    }

    public abstract class WavelengthsForPixelEnumerator
    {
        protected WavelengthsForPixelEnumerator()
        {
        }

        public abstract ref float Current { get; }
        public abstract bool MoveNext();
    }

    public abstract class WavelengthsForPixelEnumerable
    {
        protected WavelengthsForPixelEnumerable()
        {
        }

        public abstract WavelengthsForPixelEnumerator GetEnumerator();
    }

    public abstract class PixelsForWavelengthEnumerable
    {
        protected PixelsForWavelengthEnumerable()
        {
        }

        public abstract PixelsForWavelengthEnumerator GetEnumerator();
    }

    public abstract class PixelFirstEnumerator
    {
        protected PixelFirstEnumerator()
        {
        }


        /// <summary>
        /// Each step yields the bands of one pixel as a nested enumerable.
        /// </summary>
        public abstract WavelengthsForPixelEnumerable Current { get; }

        public abstract bool MoveNext();
    }

    public abstract class WavelengthFirstEnumerator
    {
        protected WavelengthFirstEnumerator()
        {
        }


        /// <summary>
        /// Each step yields the pixels of one band as a nested enumerable.
        /// </summary>
        public abstract PixelsForWavelengthEnumerable Current { get; }

        public abstract bool MoveNext();
    }


    public abstract class WavelengthFirstEnumerable
    {
        protected WavelengthFirstEnumerable()
        {
        }

        public abstract WavelengthFirstEnumerator GetEnumerator();
        /// <summary>
        /// Narrows the iteration to a pixel range.
        /// </summary>
        public abstract WavelengthFirstEnumerable SelectPixelRange(PixelIndex begin, PixelIndex end);
    }

    public abstract class PixelFirstEnumerable
    {
        protected PixelFirstEnumerable()
        {
        }

        public abstract PixelFirstEnumerator GetEnumerator();
        /// <summary>
        /// Narrows the iteration to the chosen bands.
        /// </summary>
        public abstract PixelFirstEnumerable SelectWavelengths(WavelengthSelection wavelengthSelection);
    }

    public class IndexRanges
    {
        public readonly IndexRange[] Ranges;

        public IndexRanges(int[] indices)
        {
            Ranges = ConvertToIndexRanges(indices).ToArray();
        }

        /// <summary>
        /// Splits indices into runs where each value is one more than the previous; [3,4,5,9,10]
        /// gives (3,3) and (9,2), an empty array gives no ranges, and [2,2] gives two ranges (2,1)
        /// because a repeat breaks a run.
        /// </summary>
        private static List<IndexRange> ConvertToIndexRanges(int[] indices)
        {
            var ranges = new List<IndexRange>();

            if (indices.Length == 0)
                return ranges;

            var startIndex = indices[0];
            var length = 1;

            for (var i = 1; i < indices.Length; i++)
            {
                if (indices[i] == indices[i - 1] + 1)
                {
                    // If the index is the next in sequence, increment the length
                    length++;
                }
                else
                {
                    // If not, add the current range to the List and start a new one
                    ranges.Add(new IndexRange(startIndex, length));
                    startIndex = indices[i];
                    length = 1;
                }
            }

            // Add the last range to the List
            ranges.Add(new IndexRange(startIndex, length));

            return ranges;
        }

        /// <summary>
        /// Start is the first index of a run and Length the count of consecutive indices in it.
        /// </summary>
        public record IndexRange(int Start, int Length)
        {
        }
    }
}
