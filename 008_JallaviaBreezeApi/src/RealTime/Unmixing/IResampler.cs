/*
 * Resampling contract. TryResample returns the plain result, retries with linear resampling only
 * when a GaussianResampler throws, and rethrows for every other implementation.
 */
namespace Jallavia.Breeze.Api.RealTime.Unmixing
{
    public interface IResampler
    {
        float[] Resample(float[] data, float[] w1, float[] w2);

        public float[] TryResample(float[] inputData, float[] wl, float[] resampledWl)
        {
            try
            {
                return Resample(inputData, wl, resampledWl);
            }
            catch (Exception)
            {
                if (this is GaussianResampler)
                {
                    return new LinearResampler().Resample(inputData, wl, resampledWl);
                }
                throw;
            }
        }
    }
}
