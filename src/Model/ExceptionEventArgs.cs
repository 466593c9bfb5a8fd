/*
 * Event arguments carrying one exception; Error can be set only through the constructor.
 */
using System;

namespace ObriNor.Model
{
    class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exp)
        {
            Error = exp;
        }

        public Exception Error
        {
            get;
            private set;
        }
    }
}
