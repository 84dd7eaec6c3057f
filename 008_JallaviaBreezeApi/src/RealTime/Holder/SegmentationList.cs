/*
 * Decides, for each pixel column of a line, whether it lies inside the sample according to the
 * segmentation nodes, and keeps the per-block results and counts for each chunk. Each thread gets
 * its own SegmentationListPerThread, built from the same nodes; these hold the segmentation
 * objects and the frames they read. Each chunk gets its own SegmentationFrame, which stores a
 * within-flag array and a count for every block. SetFrame(frameStack, chunk) must run before
 * IsWithinSample for that chunk, since it resets the chunk's count and binds each segmentation to
 * its frame. A per-block AnySet flag, computed once from a horizontal interval segmentation, lets
 * callers skip blocks with no sample columns.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Tree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using SegmentationNode = Jallavia.Breeze.Api.Entry.Tree.AnalysisTree.SegmentationNode;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    ///     The background will normally be discorded completely from processing. This is an elegant way to manage interleaved
    ///     bands.
    /// </summary>
    public class SegmentationList
    {
        /// <summary>
        /// One entry per thread, indexed by the thread argument of IsWithinSample.
        /// </summary>
        private readonly SegmentationListPerThread[] _listPerThreads;
        /// <summary>
        /// One entry per chunk, reached through the indexer.
        /// </summary>
        private readonly SegmentationFrame[] _segmentationFrames;
        /// <summary>
        /// Fixed at construction; AnySet reads it by block number.
        /// </summary>
        private readonly bool[] _blocksAnySet;
        private readonly BlockLayout _blockLayout;

        /// <summary>
        /// No segmentations, one chunk, one thread, one block and width 1. AnySet(0) is then true,
        /// and every column counts as within the sample because the per-thread list is empty.
        /// </summary>
        public SegmentationList() : this(null, null, 1, 1, 1, new LineWidth(1))
        {
        }

        public SegmentationList(WorkflowInfo workflowInfo, List<SegmentationNode> segmentations, int chunks, int threads, int blocks,
                                LineWidth lineWidth)
        {
            _listPerThreads = new SegmentationListPerThread[threads];
            // Counts every node passed in, including ones that the per-thread lists leave out
            // because they do not support the list.
            Count = segmentations?.Count ?? 0;
            for(var i = 0; i < threads; i++)
            {
                // Each thread builds its own list from the same nodes, so segmentations that cache
                // images get a separate clone per thread.
                _listPerThreads[i] = new SegmentationListPerThread(workflowInfo, segmentations, chunks);
            }

            _segmentationFrames = new SegmentationFrame[chunks];
            for(var chunk = 0; chunk < chunks; chunk++)
            {
                _segmentationFrames[chunk] = new SegmentationFrame(chunk, blocks);
            }

            // Computed only once, so later changes to the segmentations do not update these flags.
            _blocksAnySet = DoesBlockHaveAnySetValues(segmentations, blocks, lineWidth);
            _blockLayout = new BlockLayout(lineWidth, blocks);
        }

        /// <summary>
        /// Which pixels of one block of the frame are inside the sample, for the segmentations of
        /// the given thread.
        /// </summary>
        public SegmentationBlock IsWithinSample(in RtFrame frame, int chunk, int thread, int block)
        {
            // Reads the block's column count and column offset from the frame's own layout.
            return this[chunk].IsWithinSample(frame, block, _listPerThreads[thread]);
        }

        /// <summary>
        /// As above, for a block matrix; the block's place in the line comes from this list's layout.
        /// </summary>
        public SegmentationBlock IsWithinSample(FloatMatrix matrix, int chunk, int thread, int block)
        {
            // The block's column offset comes from this list's layout, so the matrix only needs to
            // supply its column count.
            return this[chunk].IsWithinSample(matrix.Columns, _blockLayout.GetColumnOffsetFor(block).Index, block, _listPerThreads[thread]);
        }

        public int Count { get; }

        public void SetFrame(RtFrameStack frameStack, int chunk)
        {
            // The chunk total goes back to zero here, since each IsWithinSample call for a block
            // adds that block's count to it.
            this[chunk].NumberWithin = 0;
            for(var i = 0; i < _listPerThreads.Length; i++)
            {
                _listPerThreads[i].SetFrame(frameStack, chunk);
            }
        }

        public SegmentationFrame this[int index] => _segmentationFrames[index];

        public bool AnySet(int block)
        {
            // Throws if block is outside the range of blocks given at construction.
            return _blocksAnySet[block];
        }

        /// <summary>
        /// Only the first HorizontalIntervalSegmentation found decides the flags, and only when the
        /// line is wider than one column. In every other case, each block is flagged true.
        /// </summary>
        private static bool[] DoesBlockHaveAnySetValues(List<SegmentationNode> segmentations, int blocks, LineWidth lineWidth)
        {
            if(lineWidth.Value > 1 && segmentations != null)
            {
                foreach(var node in segmentations)
                {
                    if(node.Function is HorizontalIntervalSegmentation segmentation)
                    {
                        // The second item of the parsed values is used as the per-column flag
                        // array, indexed by column across the line.
                        var isSet = segmentation.ParseValues(lineWidth.Value).Item2;
                        var columnOffsets = new BlockLayout(lineWidth, blocks).ColumnOffsets;
                        return DoesBlockHaveAnySetValues(columnOffsets, isSet);
                    }
                }
            }

            var result = new bool[blocks];
            Array.Fill(result, true);
            return result;
        }

        private static bool[] DoesBlockHaveAnySetValues(ReadOnlySpan<int> blockOffsets, bool[] isSet)
        {
            // Each block runs from its offset to the next block's offset; the last block runs to
            // the end of isSet. Example: offsets [0, 4] with 8 flags, only column 5 true, gives
            // blocks 0–3 and 4–7, so the result is [false, true].
            var result = new bool[blockOffsets.Length];
            for(var i = 0; i < blockOffsets.Length; i++)
            {
                int blockLength;
                if(i < blockOffsets.Length - 1)
                {
                    blockLength = blockOffsets[i + 1] - blockOffsets[i];
                }
                else
                {
                    blockLength = isSet.Length - blockOffsets[i];
                }

                var v = false;
                // Stops at the first set column, because one is enough to mark the block.
                for(var j = blockOffsets[i]; j < blockOffsets[i] + blockLength; j++)
                {
                    if(isSet[j])
                    {
                        v = true;
                        break;
                    }
                }

                result[i] = v;
            }

            return result;
        }

        /// <summary>
        ///     This class will be populated by <see cref="Module.SegmentationRtModule" />.
        ///     <see cref="Module.SegmentationRtModule" /> could either be created by the user of directly or created by
        ///     <see cref="RtRawModuleHolder" />.
        /// </summary>
        public class SegmentationListPerThread
        {
            private readonly List<SegmentationFrameHolder> _segmentations = new();

            /// <summary>
            /// Only segmentations whose SupportSegmentationList returns true are kept. Those that
            /// implement IRealtimeSampleDetectionSegmentation are cloned for this thread first, so
            /// cached images are not shared between threads.
            /// </summary>
            public SegmentationListPerThread(WorkflowInfo workflowInfo, List<SegmentationNode> segmentations, int chunks)
            {
                if(segmentations != null)
                {
                    foreach(var child in segmentations)
                    {
                        // Every node function must be an AbstractSegmentation; otherwise the cast
                        // throws.
                        var segmentation = (AbstractSegmentation) child.Function;

                        if(segmentation.SupportSegmentationList())
                        {
                            // Save a duplicate stack that the cached images can be stored in.
                            if(segmentation is IRealtimeSampleDetectionSegmentation s)
                            {
                                segmentation = (AbstractSegmentation) s.CreateCloneForThreadSafety(workflowInfo, child);
                            }

                            _segmentations.Add(new SegmentationFrameHolder(chunks) {Segmentation = segmentation});
                        }
                    }
                }
            }


            public void SetFrame(RtFrameStack frameStack, int chunk)
            {
                for(var i = 0; i < _segmentations.Count; i++)
                {
                    // Binds every kept segmentation to the given chunk's frame stack;
                    // IsWithinSample for that chunk depends on this.
                    _segmentations[i].SetFrame(frameStack, chunk);
                }
            }


            /// <summary>
            /// A column is inside the sample only if every kept segmentation agrees; the loop stops
            /// at the first that does not. With no kept segmentations, it returns true. The
            /// argument x is the column across the full line, not within a block.
            /// </summary>
            public bool IsWithinSample(int chunk, int x)
            {
                for(int i = 0, n = _segmentations.Count; i < n; i++)
                {
                    var holder = _segmentations[i];
                    if(!holder.Segmentation.GetSegmentationValue(holder.FrameStack[chunk], holder.Frame[chunk], x))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public class SegmentationFrameHolder
        {
            /// <summary>
            ///     The segmentation is shared between all chunks.
            /// </summary>
            public Segmentation.AbstractSegmentation Segmentation;

            /// <summary>
            ///     The framestacks are NOT shared between chunks!
            /// </summary>
            public RtFrameStack[] FrameStack;

            /// <summary>
            ///     The frame stack is NOT shared between chunks!
            /// </summary>
            public RtFrame[] Frame;

            /// <summary>
            /// Arrays sized by chunk count; each slot stays null until SetFrame fills that chunk.
            /// </summary>
            public SegmentationFrameHolder(int chunks)
            {
                FrameStack = new RtFrameStack[chunks];
                Frame = new RtFrame[chunks];
            }

            /// <summary>
            /// Stores the stack and the frame this segmentation reads for the chunk;
            /// GetSegmentationValue is later called with both.
            /// </summary>
            public void SetFrame(RtFrameStack frameStack, int chunk)
            {
                FrameStack[chunk] = frameStack;
                Frame[chunk] = Segmentation.GetRealtimeFrame(frameStack);
            }
        }

        public class SegmentationFrame
        {
            private readonly int _chunk;
            public readonly SegmentationBlock[] Block;
            /// <summary>
            /// Sum of the block counts of every IsWithinSample call since the last reset in
            /// SegmentationList.SetFrame.
            /// </summary>
            public int NumberWithin;

            public SegmentationFrame(int chunk, int blocks)
            {
                _chunk = chunk;
                Block = new SegmentationBlock[blocks];
                for(var block = 0; block < blocks; block++)
                {
                    Block[block] = new SegmentationBlock();
                }
            }

            public SegmentationBlock IsWithinSample(in RtFrame frame, BlockIndex block, in SegmentationListPerThread segmentations)
            {
                return IsWithinSample(frame.GetFloatMatrix(block).Columns, frame.GetBlockLayout().GetColumnOffsetFor(block).Index,
                    block, segmentations);
            }

            /// <summary>
            /// The within array is created on the first call, sized by columns, and reused after
            /// that; the loop runs over that array's length. The block count restarts at zero and
            /// is then added to the chunk total. Example: 4 columns at offset 8 test line columns 8
            /// to 11, and 3 within gives NumberWithin 3.
            /// </summary>
            public SegmentationBlock IsWithinSample(int columns, int offset, BlockIndex block, in SegmentationListPerThread segmentations)
            {
                var segmentationBlock = Block[block.Index];
                var within = segmentationBlock.WithinArray ??= new bool[columns];

                segmentationBlock.NumberWithin = 0;

                for(var i = 0; i < within.Length; i++)
                {
                    within[i] = segmentations.IsWithinSample(_chunk, offset + i);
                    if(within[i])
                    {
                        segmentationBlock.NumberWithin++;
                    }
                }

                NumberWithin += segmentationBlock.NumberWithin;
                return segmentationBlock;
            }

            /// <summary>
            /// Converts a line pixel index into a block and a position within it, then reads the
            /// flag stored by the last IsWithinSample for that block. The block must have been
            /// evaluated first, since the array is null until then.
            /// </summary>
            public bool IsWithinSample(in RtFrame frame, PixelIndex index)
            {
                var block = frame.GetBlockLayout().GetBlockIndexFor(index).Index;
                var sub = frame.GetBlockLayout().GetIndexWithinBlockFor(index);
                return Block[block].WithinArray[sub];
            }

            /// <summary>
            /// Here block and index are already block-relative; the flag comes from the block's
            /// last evaluation.
            /// </summary>
            public bool IsWithinSample(int block, int index)
            {
                return Block[block].WithinArray[index];
            }
        }

        /// <summary>
        /// Holds one block's result: a flag per column and the number of columns within the sample.
        /// </summary>
        public class SegmentationBlock
        {
            public bool[] WithinArray;
            public int NumberWithin;

            public bool this[int x] => WithinArray[x];

            /// <summary>
            /// Size is 0 when the block has not been evaluated yet and its array is still null.
            /// </summary>
            public void Deconstruct(out int numberWithin, out bool[] withinArray, out int size)
            {
                numberWithin = NumberWithin;
                withinArray = WithinArray;
                size = WithinArray?.Length ?? 0;
            }
        }
    }
}
