/*
 * Reads the end-member references once to build a constrained unmixer. It then turns the sample
 * given to LoadSample into response frames: the unmixer loads the sample, the first float matrix
 * of each resulting frame is unmixed, and each result becomes one new frame, in the same order.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra.Single;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Unmixing;

public class Analyzer
{
    private Sample? sample;
    private readonly ConstrainedSpectralUnmixer unmixer;

    public Analyzer(List<Sample.WavelengthRegion> range, List<string> endMembers, int M, int method, int maxIter,
        float tolerance)
    {
        List<Reference> ref1 = Reference.Read(endMembers);
        unmixer = new ConstrainedSpectralUnmixer(ref1, M, method, range, maxIter, tolerance);
    }

    public void LoadSample(Sample sample)
    {
        this.sample = sample;
    }

    public List<RtFrame> MakeResponseImage()
    {
        var y = unmixer.LoadSample(sample);
        List<RtFrame> list = [];

        foreach (var f in y.Frames)
        {
            var res = unmixer.UnMix(f.GetFloatMatrix(0).Matrix);
            list.Add(new RtFrame(new Util.Matrix.FloatMatrix(res)));
        }
        return list;
    }
}
