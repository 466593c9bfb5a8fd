/*
 * Clears the current thread's SynchronizationContext on construction and restores the captured one
 * on Dispose, so awaits inside a using block resume on pool threads. Dispose must run on the
 * constructing thread.
 */
using System;
using System.Threading;

namespace ObriNor.Model
{
   public class NoSynchronizationContextScope : IDisposable
    {
        private readonly SynchronizationContext _synchronizationContext;

        public NoSynchronizationContextScope()
        {
            _synchronizationContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        #region IDisposable Members

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);
        }

        #endregion IDisposable Members
    }
}
