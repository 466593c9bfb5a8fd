/*
 * Serializable public exception with the three conventional constructors; the message and inner
 * exception go straight to the Exception base.
 */
using System;

namespace ObriNor.Utility
{
    [Serializable]
    public class NoNewSessionsFoundException : Exception
    {
        public NoNewSessionsFoundException()
        {
        }

        public NoNewSessionsFoundException(String message) : base(message)
        {
        }

        public NoNewSessionsFoundException(String message, Exception inner) : base(message, inner)
        {
        }
    }
}
