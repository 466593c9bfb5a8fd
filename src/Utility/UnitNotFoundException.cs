/*
 * Public serializable exception with the three standard constructors, each forwarding its message
 * and inner exception to Exception.
 */
using System;

namespace ObriNor.Utility
{
    [Serializable]
    public class UnitNotFoundException : Exception
    {
        public UnitNotFoundException()
        {
        }

        public UnitNotFoundException(String message) : base(message)
        {
        }

        public UnitNotFoundException(String message, Exception inner) : base(message, inner)
        {
        }
    }
}
