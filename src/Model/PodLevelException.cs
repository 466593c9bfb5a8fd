/*
 * Internal serializable exception with the three conventional constructors, each passing its
 * arguments to Exception unchanged.
 */
using System;

namespace ObriNor.Model
{
    [Serializable]
    class PodLevelException : Exception
    {
        public PodLevelException()
        {
        }

        public PodLevelException(String message) : base(message)
        {
        }

        public PodLevelException(String message, Exception inner) : base(message, inner)
        {
        }
    }
}
