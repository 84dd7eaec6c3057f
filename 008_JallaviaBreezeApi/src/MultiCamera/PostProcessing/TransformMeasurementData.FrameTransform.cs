using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Module;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public partial class TransformMeasurementData
    {
        private sealed partial class FrameTransform
        {
            /// <summary>
            /// Transforms pixels start..end of the frame into the shared output line (band-major, like the
            /// reference lines): the dark is interpolated between the start and end dark by t and subtracted;
            /// with a white the result is divided by the white less its dark, and for absorbance turned into
            /// -log10 through the table. A raw value at the camera's saturation level gives maxSaturated.
            /// </summary>
            public void TransformColumns(bool isMainThread, int start, int end)
            {
                var c = context;
                for (var row = 0; row < rows; row++)
                {
                    // Bands past camera 1's count belong to camera 2 in a multi-camera cube.
                    var maxValue = c.camera1BandCount == 0 || row < c.camera1BandCount ? c.camera1MaxValue : c.camera2MaxValue;
                    for (var col = start; col < end; col++)
                    {
                        var i = row * columns + col;
                        var raw = frame[(WavelengthIndex)row, (PixelIndex)col];
                        if (maxValue > 0 && raw >= maxValue)
                        {
                            c.outOrigLine[i] = c.maxSaturated;
                            continue;
                        }

                        var value = c.darkStartOrigLine == null
                            ? raw
                            : raw - (c.darkStartOrigLine[i] * (1 - t) + c.darkEndOrigLine![i] * t);
                        if (c.whiteOrigLine != null)
                        {
                            var white = c.whiteOrigLine[i] - (c.darkWrOrigLine?[i] ?? 0f);
                            value = white > 0 ? value / white : 0f;
                            if (c.absorbanceConverter != null)
                            {
                                var index = (int)(value * AbsorbanceRtModule.ReflectanceToAbsorbance.Resolution);
                                value = c.absorbanceConverter.Mlog10Table[Math.Clamp(index, 0, c.maxLutIndex)];
                            }
                        }
                        c.outOrigLine[i] = value;
                    }
                }
            }
        }
    }
}
