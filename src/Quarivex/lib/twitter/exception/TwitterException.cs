using System;

namespace Quarivex.lib.twitter.exception
{
    /// <summary>
    /// A tweet API request that failed: an error reply (statusCode is its HTTP status) or no
    /// reply at all (statusCode 0).
    /// </summary>
    [Serializable]
    public class TwitterException : Exception
    {
        public int statusCode { get; private set; }

        public TwitterException(string message, int statusCode)
            : base(message)
        {
            this.statusCode = statusCode;
        }

        public TwitterException(string message, Exception innerException)
            : base(message, innerException)
        {
            this.statusCode = 0;
        }
    }
}
