// Stand-in for the maker's Solrovia.Threading library: a processing loop on a background thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Solrovia.Threading
{
    /// <summary>
    /// Waits on its stop event (index 0) and BuildWaitHandles() (from index 1) for WaitTimeout ms
    /// and hands every other result, WaitHandle.WaitTimeout included, to Process.
    /// </summary>
    public abstract class ProcessorBase : IDisposable
    {
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread thread;

        public bool IsRunning
        {
            get { return thread != null; }
        }

        public void Start()
        {
            if (IsRunning) return;
            stopEvent.Reset();
            thread = new Thread(run) { IsBackground = true, Name = GetThreadName() };
            thread.Start();
        }

        public void Stop()
        {
            if (!IsRunning) return;
            stopEvent.Set();
            thread.Join();
            thread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        protected virtual string GetThreadName()
        {
            return GetType().Name;
        }

        protected abstract int WaitTimeout { get; }

        protected abstract ICollection<WaitHandle> BuildWaitHandles();

        protected abstract void Process(int triggerIndex);

        private void run()
        {
            var waitHandles = new WaitHandle[] { stopEvent }.Concat(BuildWaitHandles()).ToArray();
            int triggerIndex;
            while ((triggerIndex = WaitHandle.WaitAny(waitHandles, WaitTimeout)) != 0)
                Process(triggerIndex);
        }
    }
}
