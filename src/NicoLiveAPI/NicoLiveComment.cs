using System;

namespace DalvoDex.overlay.NicoLiveAPI
{
    /// <summary>
    /// One chat item from the comment socket.
    /// </summary>
    [Serializable]
    public class NicoLiveComment
    {
        public string thread;
        public int no;
        /// <summary>Position in 1/100 s from the channel's base time.</summary>
        public int vpos;
        /// <summary>Local time of the post.</summary>
        public DateTime date;
        /// <summary>Space separated commands, "184" for an anonymous post.</summary>
        public string mail;
        public string userId;
        public int premium;
        public string text;
    }
}
