using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quarivex.lib.twitter
{
    /// <summary>
    /// One post, read from a status object of the API's JSON (as JavaScriptSerializer gives it).
    /// </summary>
    [Serializable]
    public class TwitterStatus
    {
        /// <summary>
        /// Format of created_at, e.g. "Wed Aug 27 13:08:45 +0000 2008".
        /// </summary>
        public const string DATE_FORMAT = "ddd MMM dd HH:mm:ss zzz yyyy";

        public long Id { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Posting time in local time.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public string UserId { get; set; }
        public string ScreenName { get; set; }
        public string UserName { get; set; }

        public TwitterStatus(Dictionary<string, object> json)
        {
            string id = getString(json, "id_str", "id");
            Id = id != null ? long.Parse(id, CultureInfo.InvariantCulture) : 0;
            Text = getString(json, "text") ?? "";
            string createdAt = getString(json, "created_at");
            CreateDate = createdAt != null ? parseDate(createdAt) : DateTime.MinValue;

            Dictionary<string, object> user = null;
            if (json.ContainsKey("user"))
            {
                user = json["user"] as Dictionary<string, object>;
            }
            if (user != null)
            {
                UserId = getString(user, "id_str", "id");
                ScreenName = getString(user, "screen_name");
                UserName = getString(user, "name");
            }
        }

        /// <summary>
        /// Parses created_at into local time.
        /// </summary>
        public static DateTime parseDate(string createdAt)
        {
            // "+0000" is turned into "+00:00", the form "zzz" reads everywhere.
            string[] parts = createdAt.Split(' ');
            if (parts.Length == 6 && parts[4].Length == 5)
            {
                parts[4] = parts[4].Substring(0, 3) + ":" + parts[4].Substring(3);
            }
            return DateTime.ParseExact(string.Join(" ", parts), DATE_FORMAT, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        /// <summary>
        /// The first of the keys that is present and not null, as a string.
        /// </summary>
        internal static string getString(Dictionary<string, object> json, params string[] keys)
        {
            foreach (string key in keys)
            {
                object value;
                if (json.TryGetValue(key, out value) && value != null)
                {
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            return null;
        }
    }
}
