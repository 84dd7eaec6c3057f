using Jallavia.Breeze.Api.RealTime.Worker;

namespace RealTime.Worker;

/// <summary>
///     A Workers instance provides for the execution model to implement. Work is performed synchronously,
///     distributed by blocks across worker threads.
///     <br><br>
///     This execution model is based on a parallelism named "thread" and a paralleled workload named "blocks".
///     The blocks are presumed to be subsets of a relatively large un-parallelized workload. Each block of work is
///     distributed by a parallelized data structure representing an un-partitioned workload. The caller is blocked
///     until all threads have completed their execution.
///     <br><br>
///     Each work instance gets a configured number of blocks. Each block is performed by a single
///     thread, creating a block level parallelism of (up to) the number of configured worker threads (given by
///     <see cref="Threads" />).
///     <br><br>
///     To conclude the interaction; a work instance is created and then applied to all the worker threads.
/// </summary>
public interface IWorkers
{
    /// <summary>
    ///     Returns the number of threads assigned for execution
    /// </summary>
    int Threads { get; }

    /// <summary>
    ///     Executes the specified fork/join work instance synchronous to the caller, using the assigned thread distribution
    ///     paradigms. The call will
    ///     block the caller, e.g. this is not an asynchronous work method. The amount of worker threads defines the level of
    ///     parallelism. The work will
    ///     be split into threads * blocks.
    /// </summary>
    /// <param name="work"> Work instance to do synchronously </param>
    /// <param name="blocks"> Number of blocks </param>
    void Apply(IWork work, int blocks);

    /// <summary>
    ///     Release the worker threads
    /// </summary>
    void Dispose();
}
