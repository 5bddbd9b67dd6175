/*
 * Event data carrying the index of a signalled trigger; the index is set at construction and stays
 * read-only afterwards.
 */
using System;

namespace PellaRen.Common
{
    public class TriggerSignalledEventArgs : EventArgs
    {
        public int TriggerIndex { get; private set; }

        public TriggerSignalledEventArgs(int triggerIndex)
        {
            TriggerIndex = triggerIndex;
        }
    }

    public delegate void TriggerSignalledEventHandler(object sender, TriggerSignalledEventArgs e);
}
