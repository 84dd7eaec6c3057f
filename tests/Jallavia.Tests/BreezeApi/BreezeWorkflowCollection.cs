using Jallavia.Breeze.Api.RealTime;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// The tests that run workflows share caches, so they run one at a time. Their predictors get two
/// workers and a block factor of 2, which splits a line into two blocks (8 pixels each on the tests'
/// 16-pixel lines) on any core count.
/// </summary>
[CollectionDefinition("BreezeWorkflow")]
public class BreezeWorkflowCollection : ICollectionFixture<BreezeWorkflowCollection>
{
    public BreezeWorkflowCollection()
    {
        RtFramePredictor.DefaultThreadCount = 2;
        RtFramePredictor.DefaultBlockFactor = 2;
    }
}
