/*
 * Exception type for connection failures, marked serializable, with the three standard exception
 * constructors.
 */
using System;

namespace ObriNor.Utility
{
    [Serializable]
    public class ConnectionErrorException : Exception
    {
        public ConnectionErrorException() { }
        public ConnectionErrorException(string message) : base(message) { }
        public ConnectionErrorException(string message, Exception inner) : base(message, inner) { }
    }
}
