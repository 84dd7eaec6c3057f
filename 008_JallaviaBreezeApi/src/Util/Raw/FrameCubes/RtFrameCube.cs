/*
 * Builds a float-valued cube whose frames are RtFrame objects laid out with a BlockLayout that
 * splits the line width into the given number of blocks.
 */
using Jallavia.Breeze.Api.Factory;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

public class RtFrameCube : FrameCube<RtFrame>
{
    private readonly int _blocks;

    public RtFrameCube(BandCount bands, LineWidth width, FrameCount lines, int blocks = 1) : base(bands, width, lines, DataSize.FLOAT)
    {
        // Must be assigned before CreateFrames, because CreateFrame reads _blocks for every frame
        // it builds.
        _blocks = blocks;
        CreateFrames();
    }

    protected override RtFrame CreateFrame(BandCount bands, LineWidth width, BandNames bandNames)
    {
        return new RtFrame(new BlockLayout(width, _blocks), bands, width, bandNames);
    }
}
