using System;

namespace DalvoDex.overlay.NicoLiveAPI
{
    /// <summary>
    /// A channel's status as the service's player status answer gives it: the comment thread and
    /// the comment server to connect to.
    /// </summary>
    [Serializable]
    public class NicoChannelInfo
    {
        public string channelId;
        public string title;
        public string threadId;
        /// <summary>Comment server address and port.</summary>
        public string addr;
        public int port;
        /// <summary>Unix seconds the channel's vpos counts from.</summary>
        public long baseTime;
        public string userId;
        public bool isPremium;
    }
}
