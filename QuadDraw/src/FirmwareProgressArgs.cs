/*
 * Event argument types for firmware updates: one carries a progress percentage with a message and
 * an optional failure flag, and the other carries the final outcome as failed and optionally
 * cancelled.
 */
using System;

namespace QuadDraw
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public float Percentage;
        public string Message;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(float Percentage, string Message, bool Failed = false)
        {
            this.Percentage = Percentage;
            this.Message = Message;
            this.Failed = Failed;
        }
    }

    public class FirmwareUpdateFinishedEventArgs : EventArgs
    {
        public bool Failed;
        public bool Cancelled;

        public FirmwareUpdateFinishedEventArgs(bool Failed, bool Cancelled = false)
        {
            this.Failed = Failed;
            this.Cancelled = Cancelled;
        }
    }
}
