/*
 * Maps values sampled at positions w1 onto positions w2 by piecewise linear interpolation. Points
 * outside w1 are extrapolated from the first or last segment. At least two input points are
 * needed.
 */
namespace Jallavia.Breeze.Api.RealTime.Unmixing
{
    public class LinearResampler : IResampler
    {
        public float[] Resample(float[] input, float[] w1, float[] w2)
        {
            var res = new float[w2.Length];
            for (var p = 0; p < w2.Length; p++)
            {
                var x = w2[p];
                if (x < w1[0])
                {
                    res[p] = Interpolate(w1[0], w1[1], input[0], input[1], w2[p]);
                }
                else if (x > w1[^1])
                {
                    res[p] = Interpolate(w1[^2], w1[^1], input[^2], input[^1], w2[p]);
                }
                else
                {
                    // Finds the first w1[i] at or above x by linear search, assuming ascending w1.
                    // For example, with w1 = [400, 410, 420] and x = 405, i = 1 and the 400–410
                    // segment is used.
                    for (var i = 1; i < w1.Length; i++)
                    {
                        if (x > w1[i])
                        {
                            continue;
                        }

                        res[p] = Interpolate(w1[i - 1], w1[i], input[i - 1], input[i], w2[p]);
                        break;
                    }
                }
            }

            return res;
        }

        private static float Interpolate(float x1, float x2, float y1, float y2, float x)
        {
            // For example, points (400, 2) and (410, 4) give slope k = 0.2, so x = 405 yields
            // 0.2·5 + 2 = 3.
            var k = (y2 - y1) / (x2 - x1);
            var m = y1;
            return k * (x - x1) + m;
        }
    }
}
