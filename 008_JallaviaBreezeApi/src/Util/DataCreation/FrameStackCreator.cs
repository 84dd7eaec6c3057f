/*
 * Builds RtFrameStack instances from a given frame or from frame sizes. The first and third
 * methods put one RtFrame object in the raw, reflectance and absorbance slots, so a change through
 * one slot shows in the others. The second builds three separate empty frames sized from the model
 * frame, rows as bands and columns as line width, sharing one BlockLayout, and adds the model
 * frame to the stack.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using NumSharp;

using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.DataCreation;

public class FrameStackCreator
{
    public static RtFrameStack FrameStackWith_SpecificRawRefAndAbsFrame(RtFrame specificRawRefAndAbsRealtimeFrame)
    {
        return new RtFrameStack()
        {
            RawValuesFrame = specificRawRefAndAbsRealtimeFrame,
            ReflectanceFrame = specificRawRefAndAbsRealtimeFrame,
            AbsorbanceFrame = specificRawRefAndAbsRealtimeFrame,
        };
    }

    public static RtFrameStack FrameStackWith_EmptyRawRefAndAbs_SpecificModelFrame(RtModelFrame specificModelFrame)
    {
        var fs = new RtFrameStack();
        var bands = specificModelFrame.Rows;
        var cols = specificModelFrame.Columns;
        var bandNames = specificModelFrame.BandNames;
        var layout = new BlockLayout(cols);
        fs.RawValuesFrame = new RtFrame(layout, bands, cols, bandNames);
        fs.ReflectanceFrame = new RtFrame(layout, bands, cols, bandNames);
        fs.AbsorbanceFrame = new RtFrame(layout, bands, cols, bandNames);
        fs.AddModelFrame(specificModelFrame);
        return fs;
    }

    public static RtFrameStack FrameStackWith_EmptyRawRefAndAbsFrame_NoModelFrames(BandCount bandCount, LineWidth frameColumns, BandNames bandNames)
    {
        var layout = new BlockLayout(frameColumns);

        var emptyFrame = new RtFrame(layout, bandCount, frameColumns, bandNames);

        return FrameStackWith_SpecificRawRefAndAbsFrame(emptyFrame);
    }
}
