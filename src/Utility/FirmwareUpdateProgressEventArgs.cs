/*
 * Event data for firmware update progress: a percentage, a message and a failure flag, held in
 * public writable fields that the constructor fills.
 */
using System;

namespace ObriNor.Utility
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {

        public float Percentage;
        public string Message;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(float Percentage, string Message, bool Failed)
        {
            this.Percentage = Percentage;
            this.Message = Message;
            this.Failed = Failed;
        }
    }
}
