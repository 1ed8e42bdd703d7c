/*
 * Builds the account from a dictionary that JavaScriptSerializer produced, reading each field
 * through TwitterStatus.getString, so a missing or null key leaves that property null.
 */
using System;
using System.Collections.Generic;

namespace Quarivex.lib.twitter
{
    /// <summary>
    /// The account the access token belongs to (reply of account/verify_credentials.json).
    /// </summary>
    [Serializable]
    public class TwitterAccount
    {
        public string UserId { get; set; }
        public string ScreenName { get; set; }
        public string UserName { get; set; }

        public TwitterAccount(Dictionary<string, object> json)
        {
            // id_str is tried before id; the first key present and not null is turned into an
            // invariant-culture string.
            UserId = TwitterStatus.getString(json, "id_str", "id");
            ScreenName = TwitterStatus.getString(json, "screen_name");
            UserName = TwitterStatus.getString(json, "name");
        }
    }
}
