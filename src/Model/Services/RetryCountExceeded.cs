/*
 * An exception with no message or data of its own, visible only inside its assembly.
 */
using System;

namespace ObriNor.Model.Services
{
    [Serializable]
    class RetryCountExceeded : Exception
    {
        public RetryCountExceeded(): base()
        {
        }
    }
}
