using System;

namespace Quarivex.lib.lib2ch
{
    /// <summary>
    /// One line of subject.txt.
    /// </summary>
    [Serializable]
    public class ThreadListInfo
    {
        public string boardUrl;

        /// <summary>
        /// KEY.dat
        /// </summary>
        public string datFile;

        public string title;

        public int count;

        /// <summary>
        /// From the key (unix seconds), local time.
        /// </summary>
        public DateTime createDate;

        public override string ToString()
        {
            return title + " (" + count + ")";
        }
    }
}
