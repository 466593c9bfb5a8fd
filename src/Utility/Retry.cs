/*
 * Calls an action until it succeeds or the attempts run out, sleeping the calling thread between
 * tries. The void overload reuses the generic loop through a Func that returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObriNor.Utility
{
    public static class Retry
    {
        public static void Do(Action action, TimeSpan retryInterval, int retryCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, retryCount);
        }

        /// <summary>
        /// With three always-failing attempts and a 1s interval, it sleeps three times, the last
        /// after the final try, then throws one AggregateException holding all three exceptions. A
        /// count of zero or less throws an empty AggregateException at once.
        /// </summary>
        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int retryCount = 3)
        {
            List<Exception> exceptions = new List<Exception>();

            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                    Thread.Sleep(retryInterval);
                    continue;
                }
            }

            throw new AggregateException(exceptions);
        }
    }
}
