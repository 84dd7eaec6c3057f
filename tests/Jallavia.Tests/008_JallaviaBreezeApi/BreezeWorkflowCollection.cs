using Jallavia.Breeze.Api.RealTime;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// The tests that run workflows share caches, so they run one at a time. Their predictors get two
/// workers, which splits a line into blocks several pixels wide on any core count.
/// </summary>
[CollectionDefinition("BreezeWorkflow")]
public class BreezeWorkflowCollection : ICollectionFixture<BreezeWorkflowCollection>
{
    public BreezeWorkflowCollection() => RtFramePredictor.DefaultThreadCount = 2;
}
