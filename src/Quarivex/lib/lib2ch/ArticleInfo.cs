using System;

namespace Quarivex.lib.lib2ch
{
    /// <summary>
    /// One post of a thread (one dat line).
    /// </summary>
    [Serializable]
    public class ArticleInfo
    {
        /// <summary>
        /// Post number, from 1.
        /// </summary>
        public int no;

        public string name;

        public string mail;

        public string id;

        /// <summary>
        /// DateTime.MinValue when the date field holds no date.
        /// </summary>
        public DateTime date;

        /// <summary>
        /// Body as plain text, lines joined with "\n".
        /// </summary>
        public string message;
    }
}
