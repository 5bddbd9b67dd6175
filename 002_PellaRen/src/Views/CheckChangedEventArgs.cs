/*
 * Carries a single checked state for events that report a check change.
 */
using System;
namespace PellaRen.Views
{
    public class CheckChangedEventArgs : EventArgs
    {
        public bool Checked { get; }

        public CheckChangedEventArgs(bool state)
        {
            Checked = state;
        }
    }
}
