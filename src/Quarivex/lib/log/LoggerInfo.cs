using System;

namespace Quarivex.lib.log
{
    /// <summary>
    /// One queued log line.
    /// </summary>
    public class LoggerInfo
    {
        public string content;

        public LoggerInfo(string content)
        {
            this.content = content;
        }
    }
}
