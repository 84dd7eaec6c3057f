/*
 * Describes a progress reporter with two counters, steps and step groups. Each counter has a
 * maximum-and-reset call, an increment and a finish call. It also carries info text, an
 * indeterminate mode, and abort state through Abort, IsAborted and a cancellation token.
 */
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
    public interface IBreezeProgress
    {
        string InfoText { get; set; }

        void Abort();

        void SetMaximumAndReset(int maximum);

        void IncStep(int step = 1);

        void IncStepGroup();

        void SetGroupMaximumAndReset(int maximum);

        void Finished();

        void GroupFinished();

        bool IsAborted();

        void SetIndeterminate(bool indeterminate = true);

        CancellationToken Token { get; }
    }
}
