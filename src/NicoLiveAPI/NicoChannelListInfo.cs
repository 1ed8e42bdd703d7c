using System;

namespace DalvoDex.overlay.NicoLiveAPI
{
    /// <summary>
    /// One entry of the channel list, as a session holds it.
    /// </summary>
    [Serializable]
    public class NicoChannelListInfo
    {
        public string channelName;
        /// <summary>The id the service is asked for (e.g. "jk1").</summary>
        public string channelId;
        public NicoChannelThreadInfo threadInfo = new NicoChannelThreadInfo();
    }

    /// <summary>
    /// The channel list's note on the channel's current thread.
    /// </summary>
    [Serializable]
    public class NicoChannelThreadInfo
    {
        /// <summary>Text of the latest comments, space separated.</summary>
        public string lastRes;
    }
}
