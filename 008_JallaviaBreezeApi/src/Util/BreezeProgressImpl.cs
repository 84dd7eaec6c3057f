/*
 * Holds two separate counters, an overall step against Maximum and a group step against
 * GroupMaximum, plus an indeterminate flag and free text. Setting either maximum zeroes its step,
 * and Finished or GroupFinished jumps a step to its maximum. Abort cancels the one token source
 * behind IsAborted and Token, so any code holding Token sees the same cancellation.
 */
using System.Threading;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Progress that counts steps and groups and can be aborted; CreateEmpty gives one that nobody watches.
    /// </summary>
    public class BreezeProgressImpl : IBreezeProgress
    {
        private readonly CancellationTokenSource _cancellation = new();

        public string InfoText { get; set; }

        public int Maximum { get; private set; }

        public int Step { get; private set; }

        public int GroupMaximum { get; private set; }

        public int GroupStep { get; private set; }

        public bool Indeterminate { get; private set; }

        public static IBreezeProgress CreateEmpty() => new BreezeProgressImpl();

        public void Abort() => _cancellation.Cancel();

        public bool IsAborted() => _cancellation.IsCancellationRequested;

        public CancellationToken Token => _cancellation.Token;

        public void SetMaximumAndReset(int maximum)
        {
            Maximum = maximum;
            Step = 0;
        }

        /// <summary>
        /// Nothing clamps Step, so it can pass Maximum: Maximum 3 and four IncStep calls give 4.
        /// </summary>
        public void IncStep(int step = 1) => Step += step;

        public void IncStepGroup() => GroupStep++;

        public void SetGroupMaximumAndReset(int maximum)
        {
            GroupMaximum = maximum;
            GroupStep = 0;
        }

        public void Finished() => Step = Maximum;

        public void GroupFinished() => GroupStep = GroupMaximum;

        public void SetIndeterminate(bool indeterminate = true) => Indeterminate = indeterminate;
    }
}
