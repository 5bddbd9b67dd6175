/*
 * Declares a pool type whose nested worker runs one action at a time on its own named,
 * highest-priority foreground thread. AddWork hands an action to an idle worker under a lock and
 * sets an auto-reset event; the worker's Listener loop then runs the action, clears it, marks
 * itself available and sets OnWorkDone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace PellaRen.Common.Utilites
{
    public sealed class RealtimeThreadPool
    {
        [DllImport("kernel32.dll")]
        private static extern bool SetThreadPriorityBoost(IntPtr hThread,
            [MarshalAs(UnmanagedType.Bool)] bool DisablePriorityBoost);

        public List<Thread> RealTimeThreads { get; set; }

        public RealtimeThreadPool(int numThreads)
        {
            var i = 0;
            while (i < numThreads)
                i++;
        }

        private class RealtimeThread
        {
            private readonly object _locker;
            private Thread _localThread;
            private EventWaitHandle _onWorkAdded;

            private Action _currentWork;

            public bool Available { get; set; }

            public EventWaitHandle OnWorkDone { get; private set; }

            public RealtimeThread(string name)
            {
                Available = true;
                _locker = new object();
                OnWorkDone = new EventWaitHandle(false, EventResetMode.AutoReset);
                _onWorkAdded = new EventWaitHandle(false, EventResetMode.AutoReset);
                // Foreground threads keep the process alive, and Listener's loop never exits.
                _localThread = new Thread(Listener) {Name = name, Priority = ThreadPriority.Highest, IsBackground = false};
                _localThread.Start();
            }

            public bool AddWork(Action work)
            {
                var accepted = false;
                // Check and claim happen under one lock, so only one caller gets an idle worker; a
                // busy worker returns false.
                lock (_locker)
                {
                    if (Available)
                    {
                        Available = false;
                        accepted = true;
                        _currentWork = work;
                        _onWorkAdded.Set();
                    }
                }
                return accepted;
            }

            private void Listener()
            {
                while (true)
                {
                    // Auto-reset, so each Set releases exactly one run of the stored action.
                    if (_onWorkAdded.WaitOne())
                    {
                        _currentWork();
                        _currentWork = null;
                        // The worker becomes available only after the action returns, and the
                        // auto-reset OnWorkDone wakes one waiter.
                        Available = true;
                        OnWorkDone.Set();
                    }
                }
            }
        }
    }
}
