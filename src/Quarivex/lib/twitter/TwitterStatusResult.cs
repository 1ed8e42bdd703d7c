using System;
using System.Collections.Generic;

namespace Quarivex.lib.twitter
{
    /// <summary>
    /// One search reply: the raw JSON, the posts read from it and the rate-limit state.
    /// </summary>
    [Serializable]
    public class TwitterStatusResult
    {
        /// <summary>
        /// The reply body: an object with "statuses" and "search_metadata".
        /// </summary>
        public string jsonData { get; set; }
        public List<TwitterStatus> resultList { get; set; }
        /// <summary>
        /// Requests left in the current window (x-rate-limit-remaining).
        /// </summary>
        public int RemainCount { get; set; }
        /// <summary>
        /// Local time at which the window resets (x-rate-limit-reset).
        /// </summary>
        public DateTime ResetTime { get; set; }

        public TwitterStatusResult()
        {
            jsonData = null;
            resultList = new List<TwitterStatus>();
        }

        /// <summary>
        /// A copy with its own post list. The JSON is a string, so each copy parses its own.
        /// </summary>
        public TwitterStatusResult clone()
        {
            TwitterStatusResult result = new TwitterStatusResult();
            result.jsonData = jsonData;
            result.resultList = new List<TwitterStatus>(resultList);
            result.RemainCount = RemainCount;
            result.ResetTime = ResetTime;
            return result;
        }
    }
}
