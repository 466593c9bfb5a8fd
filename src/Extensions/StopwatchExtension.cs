using System.Diagnostics;

namespace ObriNor.Extensions
{
    public static class StopwatchExtension
    {
        /// <summary>
        /// The elapsed time as mm:ss:ms, e.g. 01:02:003 for one minute, two seconds and three
        /// milliseconds.
        /// </summary>
        public static string ToHumanReadable(this Stopwatch watch)
        {
            var elapsed = watch.Elapsed;
            return string.Format("{0:00}:{1:00}:{2:000}", (int)elapsed.TotalMinutes, elapsed.Seconds, elapsed.Milliseconds);
        }
    }
}
