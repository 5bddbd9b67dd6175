using System;
using System.Linq;
using System.Threading;

namespace PellaRen.Common.Utilites
{
    /// <summary>
    /// There is one FixedThreadPool per stage, in order to ensure that
    /// stages are done iteratively and that one stage cannot outpace another.
    /// 
    /// There should never be a condition where there is more than NumThreads
    /// work to be done, since a balanced, uniform workload will define NumThreads X work.
    /// </summary>
    public sealed class FixedThreadPool
    {
// ReSharper disable InconsistentNaming

        /// <summary>
        /// Individual thread in the runtime pool.
        /// </summary>
        private class ActiveThread
        {
            private readonly object locker;
            private Thread localThread;
            private EventWaitHandle onWorkAdded;

            private Action currentWork;

            public bool Available { get; set; }

            public EventWaitHandle OnWorkDone { get; private set; }

            /// <summary>
            /// The background thread starts at once and blocks until work is added, so each
            /// instance holds one thread for the life of the process.
            /// </summary>
            public ActiveThread()
            {
                Available = true;
                locker = new object();
                OnWorkDone = new EventWaitHandle(false, EventResetMode.AutoReset);
                onWorkAdded = new EventWaitHandle(false, EventResetMode.AutoReset);
                localThread = new Thread(Listener);
                localThread.IsBackground = true;
                localThread.Start();
            }

            public bool AddWork(Action work)
            {
                var accepted = false;
                lock(locker)
                {
                    if (Available)
                    {
                        Available = false;
                        // Claiming the thread and storing the work under the lock lets only one
                        // caller take an idle thread.
                        accepted = true;
                        currentWork = work;
                        onWorkAdded.Set();
                    }
                }
                return accepted;
            }

            private void Listener()
            {
                while (true)
                {
                    if (onWorkAdded.WaitOne())
                    {
                        currentWork();
                        currentWork = null;
                        // Available is set before OnWorkDone, so a waiter polling Available can
                        // see the thread free before the event fires.
                        Available = true;
                        OnWorkDone.Set();
                    }
                }
            }
        }

// ReSharper restore InconsistentNaming

        /// <summary>
        /// All of the threads, which only can accept one work item at a time.
        /// </summary>
        private ActiveThread[] activeThreads;

        public int NumThreads
        {
            get { return activeThreads.Length; }
        }

        public FixedThreadPool(int numThreads)
        {
            activeThreads = new ActiveThread[numThreads];

            for (var i = 0; i < activeThreads.Length; i++)
                activeThreads[i] = new ActiveThread();
        }

        public bool AddWork(Action work)
        {
            var accepted = false;
            for (var i = 0; i < activeThreads.Length; i++)
                if (activeThreads[i].Available)
                    if(activeThreads[i].AddWork(work))
                    {
                        accepted = true;
                        break;
                    }
                    else
                    {
                        throw new InvalidOperationException("Cross-thread operation not supported.");
                    }
            return accepted;
        }

        public bool WaitOne()
        {
            return WaitOne(-1);
        }

        /// <summary>
        /// Busy-waits while every thread is busy and returns once one is free; the timeout is not
        /// used and the result is always true.
        /// </summary>
        public bool WaitOne(int timeOut)
        {
            var waitHandles =
                activeThreads.Where(t => !t.Available).Select(t => t.OnWorkDone).ToArray();

            while (waitHandles.Length == NumThreads)
            {
                waitHandles = activeThreads.Where(t => !t.Available).Select(t => t.OnWorkDone).ToArray();
            }


            return true;
        }

        public bool WaitAll()
        {
            return WaitAll(-1);
        }

        /// <summary>
        /// Busy-waits until all threads are idle; the timeout is not used and the result is always
        /// true.
        /// </summary>
        public bool WaitAll(int timeOut)
        {
            var waitHandles =
                activeThreads.Where(t => !t.Available).Select(t => t.OnWorkDone).ToArray();

            while (waitHandles.Length != 0)
            {
                waitHandles = activeThreads.Where(t => !t.Available).Select(t => t.OnWorkDone).ToArray();
            }
            return true;
        }
    }
}
