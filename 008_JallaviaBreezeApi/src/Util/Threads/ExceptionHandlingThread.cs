/*
 * Runs a delegate on a named thread, catches whatever it throws and hands it to a callback that
 * decides whether to keep it. A kept exception waits in a field until JoinOrThrow or
 * ThrowIfExceptionHasOccurred rethrows it, wrapped, on the calling thread. Errors from the worker
 * therefore surface where the caller waits.
 */
using System;
using System.Threading;

namespace Jallavia.Breeze.Api.Util.Threads
{
    public class ExceptionHandlingThread
    {
        private readonly BreezeThread? _thread;
        private readonly ThreadExceptionCallback _onExceptionCallback;
        internal Exception? LastExceptionInThread;

        public ExceptionHandlingThread(String name, ThreadStart runnable, ThreadExceptionCallback exceptionCallback)
        {
            _thread = new BreezeThread(name, () => { RunLocally(runnable); });
            _onExceptionCallback = exceptionCallback;
        }

        private void RunLocally(ThreadStart runnable)
        {
            try
            {
                runnable();
            }
            catch (Exception e)
            {
                // The callback returns true to drop the exception; false keeps it for the next
                // throw check.
                bool ignore = _onExceptionCallback.OnException(e);
                if (!ignore)
                {
                    LastExceptionInThread = e;
                }
            }
        }

        public void Start()
        {
            _thread?.Start();
        }

        public void JoinOrThrow()
        {
            // Joining from the worker itself would wait on its own end, so a call made inside the
            // runnable returns without checking.
            if ((Thread?)_thread! == Thread.CurrentThread) return;
            if (_thread != null)
            {
                ((Thread?)_thread)?.Join(TimeSpan.FromSeconds(60));
                ThrowIfExceptionHasOccurred();
            }
        }

        public void ThrowIfExceptionHasOccurred()
        {
            if (LastExceptionInThread != null)
            {
                var exception = LastExceptionInThread;
                // Clearing before throwing means each stored exception is thrown once; a second
                // check finds nothing.
                LastExceptionInThread = null;
                throw new ExceptionHandlingThreadException(exception);
            }
        }

        public class ThreadExceptionCallback(ThreadExceptionCallback.ExceptionEventHandler exceptionEventHandler)
        {
            public delegate bool ExceptionEventHandler(Exception? throwable);

            public bool OnException(Exception? throwable)
            {
                return exceptionEventHandler(throwable);
            }
        }

        public class ExceptionHandlingThreadException(Exception cause)
            : Exception("Exception occured in thread: " + cause.Message, cause);
    }
}
