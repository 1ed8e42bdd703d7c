using System;
using System.Collections.Generic;
using System.Threading;

namespace Quarivex.lib.log
{
    /// <summary>
    /// Queue of log lines written by a thread of its own. info() only enqueues; the thread hands
    /// each entry to logWrite and removes it from logList after it is written.
    /// </summary>
    public abstract class Logger
    {
        /// <summary>
        /// Entries not yet written. Locked on itself.
        /// </summary>
        public List<LoggerInfo> logList = new List<LoggerInfo>();

        private Thread thread;

        private bool terminate;

        /// <summary>
        /// Starts the writer thread. Does nothing while it is already running.
        /// </summary>
        public void start()
        {
            lock (logList)
            {
                if (thread != null && thread.IsAlive)
                {
                    return;
                }
                terminate = false;
                thread = new Thread(run);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Writes what is queued, stops the thread and calls close().
        /// </summary>
        public void end()
        {
            Thread t;
            lock (logList)
            {
                terminate = true;
                Monitor.PulseAll(logList);
                t = thread;
                thread = null;
            }
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join();
            }
            else
            {
                // Never started: write the queue here.
                drain();
            }
            close();
        }

        public void info(string content)
        {
            lock (logList)
            {
                logList.Add(new LoggerInfo(content));
                Monitor.PulseAll(logList);
            }
        }

        public abstract void logWrite(LoggerInfo loggerInfo);

        public virtual void close()
        {
        }

        private void run()
        {
            while (true)
            {
                lock (logList)
                {
                    while (logList.Count == 0 && !terminate)
                    {
                        Monitor.Wait(logList);
                    }
                    if (logList.Count == 0)
                    {
                        return;
                    }
                }
                drain();
            }
        }

        private void drain()
        {
            while (true)
            {
                LoggerInfo loggerInfo;
                lock (logList)
                {
                    if (logList.Count == 0)
                    {
                        return;
                    }
                    loggerInfo = logList[0];
                }
                try
                {
                    logWrite(loggerInfo);
                }
                catch
                {
                }
                lock (logList)
                {
                    logList.RemoveAt(0);
                }
            }
        }
    }
}
