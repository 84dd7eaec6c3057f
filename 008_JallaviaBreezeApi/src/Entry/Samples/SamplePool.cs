using System.Collections.Concurrent;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// Per camera, the objects of evaluated samples handed back for reuse, kept per segmentation id.
/// </summary>
public class SamplePool
{
    private static readonly ConcurrentDictionary<int, SamplePool> Instances = new();

    private readonly ConcurrentDictionary<string, IdentifiedObjectPool> _objectPools = new();

    public static SamplePool Instance(int cameraId) => Instances.GetOrAdd(cameraId, _ => new SamplePool());

    public IdentifiedObjectPool Get(string segmentationId) =>
        _objectPools.GetOrAdd(segmentationId ?? "", _ => new IdentifiedObjectPool());

    /// <summary>
    /// Hands the identified objects of the sample and all its children back to their pools.
    /// </summary>
    public void Release(Sample sample)
    {
        sample?.ForEverySample(s =>
        {
            if (s.SpatialObject is RtIdentifiedObject identifiedObject)
            {
                Get(s.SegmentationId).Return(identifiedObject);
            }
        });
    }

    public class IdentifiedObjectPool
    {
        /// <summary>
        /// Objects beyond this number are left to the garbage collector.
        /// </summary>
        private const int MaxSize = 1000;

        private readonly ConcurrentBag<ISpatialObject> _objects = new();

        public void Return(ISpatialObject identifiedObject)
        {
            if (identifiedObject != null && _objects.Count < MaxSize)
            {
                _objects.Add(identifiedObject);
            }
        }
    }
}
