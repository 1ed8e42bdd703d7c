using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

using Quarivex.lib.log;
using Quarivex.lib.twitter.exception;

namespace Quarivex.lib.twitter
{
    /// <summary>
    /// Client of the tweet API (v1.1 style). Every request is signed with OAuth 1.0a HMAC-SHA1
    /// from the consumer key/secret given here and the access token/secret given per call.
    /// </summary>
    public class TwitterLib
    {
        /// <summary>
        /// Address every API path is joined to. Set at program start from the settings.
        /// </summary>
        public static string ApiBaseUrl = "https://api.twitter.com/1.1/";

        /// <summary>
        /// Posts asked for per search request (the API's maximum).
        /// </summary>
        private const int SEARCH_COUNT = 100;
        private const int TIMEOUT = 30000;

        private string consumerKey;
        private string consumerSecret;

        /// <summary>
        /// Highest post id seen by a search. Later searches ask only for newer posts, so a post
        /// is handed on once.
        /// </summary>
        private long sinceId;

        /// <summary>
        /// Log of the owner. The library writes nothing to it.
        /// </summary>
        public Logger logger { get; set; }

        public TwitterLib(string consumerKey, string consumerSecret)
        {
            this.consumerKey = consumerKey;
            this.consumerSecret = consumerSecret;
            this.sinceId = 0;
        }

        /// <summary>
        /// The account of the access token, or null when the API refuses it or cannot be reached.
        /// </summary>
        public TwitterAccount getCredensial(string accessToken, string accessTokenSecret)
        {
            try
            {
                WebHeaderCollection headers;
                string json = request("GET", "account/verify_credentials.json", new List<KeyValuePair<string, string>>(),
                    accessToken, accessTokenSecret, out headers);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return new TwitterAccount(serializer.Deserialize<Dictionary<string, object>>(json));
            }
            catch (TwitterException)
            {
                return null;
            }
        }

        /// <summary>
        /// Searches the newest posts holding any of the words (joined with OR), newer than the
        /// last search. now is the caller's time of the request; the reset time of the rate
        /// limit is taken relative to it and the server's clock.
        /// </summary>
        public TwitterStatusResult getSearchStatusList(List<string> words, DateTime now, string accessToken, string accessTokenSecret)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(new KeyValuePair<string, string>("q", string.Join(" OR ", words.ToArray())));
            parameters.Add(new KeyValuePair<string, string>("count", SEARCH_COUNT.ToString(CultureInfo.InvariantCulture)));
            parameters.Add(new KeyValuePair<string, string>("result_type", "recent"));
            if (sinceId > 0)
            {
                parameters.Add(new KeyValuePair<string, string>("since_id", sinceId.ToString(CultureInfo.InvariantCulture)));
            }

            WebHeaderCollection headers;
            string json = request("GET", "search/tweets.json", parameters, accessToken, accessTokenSecret, out headers);

            TwitterStatusResult result = new TwitterStatusResult();
            result.jsonData = json;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> top = serializer.Deserialize<Dictionary<string, object>>(json);
            ArrayList statuses = top.ContainsKey("statuses") ? top["statuses"] as ArrayList : null;
            if (statuses == null)
            {
                throw new TwitterException("search reply without statuses", (int)HttpStatusCode.OK);
            }
            foreach (object o in statuses)
            {
                TwitterStatus status = new TwitterStatus((Dictionary<string, object>)o);
                result.resultList.Add(status);
                if (status.Id > sinceId)
                {
                    sinceId = status.Id;
                }
            }

            int remain;
            result.RemainCount = int.TryParse(headers["x-rate-limit-remaining"], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out remain) ? remain : -1;
            result.ResetTime = getResetTime(headers, now);
            return result;
        }

        /// <summary>
        /// Posts text as the access token's account. Throws TwitterException when it fails.
        /// </summary>
        public void UpdateStatusOAuth(string text, string accessToken, string accessTokenSecret)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            parameters.Add(new KeyValuePair<string, string>("status", text));
            WebHeaderCollection headers;
            request("POST", "statuses/update.json", parameters, accessToken, accessTokenSecret, out headers);
        }

        /// <summary>
        /// Local reset time from x-rate-limit-reset (Unix seconds). With the reply's Date header
        /// the server's clock is used, so a skewed local clock does not move it.
        /// </summary>
        private static DateTime getResetTime(WebHeaderCollection headers, DateTime now)
        {
            long reset;
            if (!long.TryParse(headers["x-rate-limit-reset"], NumberStyles.Integer, CultureInfo.InvariantCulture, out reset))
            {
                return now;
            }
            DateTime resetUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(reset);
            DateTime serverDate;
            if (headers["Date"] != null && DateTime.TryParseExact(headers["Date"], "r", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverDate))
            {
                return now.Add(resetUtc - serverDate);
            }
            return resetUtc.ToLocalTime();
        }

        /// <summary>
        /// Sends one signed request and returns the reply body.
        /// </summary>
        private string request(string method, string path, List<KeyValuePair<string, string>> parameters,
            string accessToken, string accessTokenSecret, out WebHeaderCollection headers)
        {
            string url = ApiBaseUrl + path;
            string query = string.Join("&", parameters.Select(p => urlEncode(p.Key) + "=" + urlEncode(p.Value)).ToArray());
            string authorization = getAuthorizationHeader(method, url, parameters, accessToken, accessTokenSecret,
                Guid.NewGuid().ToString("N"),
                ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture));

            HttpWebRequest req;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(method == "GET" && query.Length > 0 ? url + "?" + query : url);
                req.Method = method;
                req.Timeout = TIMEOUT;
                req.KeepAlive = false;
                req.ServicePoint.Expect100Continue = false;
                req.Headers["Authorization"] = authorization;
                if (method == "POST")
                {
                    byte[] body = Encoding.ASCII.GetBytes(query);
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream())
                    {
                        s.Write(body, 0, body.Length);
                    }
                }
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    headers = res.Headers;
                    return readBody(res);
                }
            }
            catch (WebException e)
            {
                HttpWebResponse res = e.Response as HttpWebResponse;
                if (res != null)
                {
                    using (res)
                    {
                        string body = "";
                        try { body = readBody(res); } catch (Exception) { }
                        throw new TwitterException(path + ": " + (int)res.StatusCode + " " + body, (int)res.StatusCode);
                    }
                }
                throw new TwitterException(path + ": " + e.Message, e);
            }
            catch (IOException e)
            {
                throw new TwitterException(path + ": " + e.Message, e);
            }
        }

        private static string readBody(HttpWebResponse res)
        {
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The Authorization header of a request: the oauth_* parameters with the signature of
        /// the method, address and request parameters. nonce and timestamp are given so that a
        /// request can be signed the same way twice.
        /// </summary>
        public string getAuthorizationHeader(string method, string url, List<KeyValuePair<string, string>> parameters,
            string accessToken, string accessTokenSecret, string nonce, string timestamp)
        {
            List<KeyValuePair<string, string>> oauth = new List<KeyValuePair<string, string>>();
            oauth.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
            oauth.Add(new KeyValuePair<string, string>("oauth_nonce", nonce));
            oauth.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
            oauth.Add(new KeyValuePair<string, string>("oauth_timestamp", timestamp));
            oauth.Add(new KeyValuePair<string, string>("oauth_token", accessToken));
            oauth.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));

            string baseString = getSignatureBase(method, url, parameters.Concat(oauth).ToList());
            oauth.Add(new KeyValuePair<string, string>("oauth_signature", getSignature(baseString, consumerSecret, accessTokenSecret)));

            return "OAuth " + string.Join(", ", oauth.Select(p => urlEncode(p.Key) + "=\"" + urlEncode(p.Value) + "\"").ToArray());
        }

        /// <summary>
        /// Signature base string (RFC 5849 3.4.1): method, base address without query, and all
        /// parameters encoded, sorted by name then value, joined with &amp;.
        /// </summary>
        public static string getSignatureBase(string method, string url, List<KeyValuePair<string, string>> parameters)
        {
            Uri uri = new Uri(url);
            string baseUrl = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant();
            if (!uri.IsDefaultPort)
            {
                baseUrl += ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
            }
            baseUrl += uri.AbsolutePath;

            List<string> pairs = parameters
                .Select(p => new KeyValuePair<string, string>(urlEncode(p.Key), urlEncode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value)
                .ToList();

            return method.ToUpperInvariant() + "&" + urlEncode(baseUrl) + "&" + urlEncode(string.Join("&", pairs.ToArray()));
        }

        /// <summary>
        /// HMAC-SHA1 of the base string keyed by "consumerSecret&amp;tokenSecret", in Base64.
        /// </summary>
        public static string getSignature(string baseString, string consumerSecret, string tokenSecret)
        {
            string key = urlEncode(consumerSecret) + "&" + urlEncode(tokenSecret ?? "");
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }

        /// <summary>
        /// Percent-encoding of RFC 3986 over UTF-8: all but A-Z a-z 0-9 - . _ ~ become %XX.
        /// </summary>
        public static string urlEncode(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')
                    || b == '-' || b == '.' || b == '_' || b == '~')
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }
}
