/*
 * Tests the Twitter library's search, OAuth 1.0 signing and error handling against a local
 * HttpListener that is set as the static ApiBaseUrl. Serve returns a base URL and answers every
 * request on a background thread, recording each one in order so tests can check query strings,
 * headers and methods afterwards. The search test covers rate-limit headers, 64-bit ids, since_id
 * on the next search and clone independence. The signature test uses the RFC 5849 worked example.
 * The last test checks that a 401 reply gives a null account and a thrown TwitterException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Quarivex.lib.twitter;
using Quarivex.lib.twitter.exception;
using Xunit;

public class TwitterLibTests
{
    // Serves each request with the reply made for it; the requests are kept in order.
    static string Serve(List<HttpListenerRequest> seen, Func<HttpListenerRequest, HttpListenerResponse, string> reply)
    {
        // Port 0 makes the OS pick a free port; the TCP listener is stopped at once so
        // HttpListener can bind the same number.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            // The loop never ends, but being a background thread it does not keep the process
            // alive.
            while (true)
            {
                var ctx = listener.GetContext();
                // The list is shared with the test thread, which reads it after each call returns.
                lock (seen) seen.Add(ctx.Request);
                // The reply function runs before the body is written, so it can still set the
                // status code and headers.
                byte[] body = Encoding.UTF8.GetBytes(reply(ctx.Request, ctx.Response));
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + port + "/1.1/";
    }

    [Fact]
    public void SearchReadsPostsAndRateLimit()
    {
        var seen = new List<HttpListenerRequest>();
        // Unix seconds ten minutes ahead, so ResetTime should be about 600 s after now; the
        // 595–605 range allows for clock and timing drift.
        long reset = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + 600;
        TwitterLib.ApiBaseUrl = Serve(seen, (req, res) =>
        {
            res.Headers["x-rate-limit-remaining"] = "177";
            res.Headers["x-rate-limit-reset"] = reset.ToString();
            // Only the second search sends since_id, and it gets an empty list back.
            if (req.QueryString["since_id"] != null)
                return "{\"statuses\":[],\"search_metadata\":{\"query\":\"q\"}}";
            return "{\"statuses\":["
                + "{\"id\":9007199254740993,\"id_str\":\"9007199254740993\",\"text\":\"go #b\",\"created_at\":\"Wed Aug 27 13:08:45 +0900 2008\","
                + "\"user\":{\"id\":7,\"id_str\":\"7\",\"screen_name\":\"bob\",\"name\":\"Bob\"}},"
                + "{\"id\":5,\"id_str\":\"5\",\"text\":\"#a\",\"created_at\":\"Tue Aug 26 01:00:00 +0000 2008\",\"user\":{\"id_str\":\"8\",\"screen_name\":\"al\"}}"
                + "],\"search_metadata\":{\"query\":\"%23a+OR+%23b\"}}";
        });
        var lib = new TwitterLib("ck", "cs");

        DateTime now = DateTime.Now;
        TwitterStatusResult r = lib.getSearchStatusList(new List<string> { "#a", "#b" }, now, "tok", "sec");

        // The tags are joined with " OR "; QueryString hands back the decoded value.
        Assert.Equal("#a OR #b", seen[0].QueryString["q"]);
        Assert.StartsWith("OAuth ", seen[0].Headers["Authorization"]);
        Assert.Contains("oauth_token=\"tok\"", seen[0].Headers["Authorization"]);
        Assert.Equal(2, r.resultList.Count);
        TwitterStatus s = r.resultList[0];
        Assert.Equal("go #b", s.Text);
        Assert.Equal(9007199254740993L, s.Id);
        Assert.Equal("7", s.UserId);
        Assert.Equal("bob", s.ScreenName);
        Assert.Equal("Bob", s.UserName);
        // 13:08:45 at +0900 is 04:08:45 UTC.
        Assert.Equal(new DateTime(2008, 8, 27, 4, 8, 45, DateTimeKind.Utc), s.CreateDate.ToUniversalTime());
        Assert.Contains("search_metadata", r.jsonData);
        Assert.Equal(177, r.RemainCount);
        Assert.InRange((r.ResetTime - now).TotalSeconds, 595, 605);

        // The next search asks only for posts newer than the highest id seen.
        lib.getSearchStatusList(new List<string> { "#a" }, DateTime.Now, "tok", "sec");
        // 9007199254740993 is the larger of the two ids (the other is 5), so it becomes since_id.
        Assert.Equal("9007199254740993", seen[1].QueryString["since_id"]);

        // A clone has its own list, so one worker's filtering leaves the others' intact.
        TwitterStatusResult c = r.clone();
        c.resultList.Clear();
        Assert.Equal(2, r.resultList.Count);
    }

    [Fact]
    public void SignatureFollowsRfc5849()
    {
        // RFC 5849 section 3.4.1.1 example (secrets from section 1.2).
        var p = new List<KeyValuePair<string, string>>();
        // Name/value pairs in turn; a3 appears twice and c@ and c2 have empty values, which tests
        // sorting by value and encoding.
        string[] a = { "b5", "=%3D", "a3", "a", "c@", "", "a2", "r b", "oauth_consumer_key", "9djdj82h48djs9d2",
            "oauth_token", "kkg2d1bg8f75shh5", "oauth_signature_method", "HMAC-SHA1", "oauth_timestamp", "137131201",
            "oauth_nonce", "7d8f3e4a", "c2", "", "a3", "2 q" };
        for (int i = 0; i < a.Length; i += 2)
            p.Add(new KeyValuePair<string, string>(a[i], a[i + 1]));
        string b = TwitterLib.getSignatureBase("POST", "HTTP://Example.com:80/request", p);
        // The method stays upper case, scheme and host are lowercased, the default port 80 is
        // dropped, pairs are sorted by name then value, and values are encoded twice, so a space
        // becomes %20 and then %2520.
        Assert.Equal("POST&http%3A%2F%2Fexample.com%2Frequest&a2%3Dr%2520b%26a3%3D2%2520q%26a3%3Da%26b5%3D%253D%25253D"
            + "%26c%2540%3D%26c2%3D%26oauth_consumer_key%3D9djdj82h48djs9d2%26oauth_nonce%3D7d8f3e4a"
            + "%26oauth_signature_method%3DHMAC-SHA1%26oauth_timestamp%3D137131201%26oauth_token%3Dkkg2d1bg8f75shh5", b);
        // Arguments are the base string, then the consumer secret, then the token secret.
        Assert.Equal("r6/TJjbCOr97/+UU0NsvSne7s5g=", TwitterLib.getSignature(b, "j49sk3j29djd", "dh893hdasih9"));
        // Non-ASCII text is encoded as UTF-8 bytes, space becomes %20 and + becomes %2B, while ~
        // stays unreserved.
        Assert.Equal("%E6%97%A5%20%2B~", TwitterLib.urlEncode("日 +~"));
    }

    [Fact]
    public void RefusedTokenGivesNullAccountAndFailedPost()
    {
        var seen = new List<HttpListenerRequest>();
        TwitterLib.ApiBaseUrl = Serve(seen, (req, res) =>
        {
            res.StatusCode = 401;
            return "{\"errors\":[{\"code\":32,\"message\":\"Could not authenticate you.\"}]}";
        });
        var lib = new TwitterLib("ck", "cs");

        // On the 401, getCredensial returns null rather than throwing.
        Assert.Null(lib.getCredensial("tok", "bad"));
        var e = Assert.Throws<TwitterException>(() => lib.UpdateStatusOAuth("hi", "tok", "bad"));
        Assert.Equal(401, e.statusCode);
        // seen[1] is the second request, the status update, sent after the credential check.
        Assert.Equal("POST", seen[1].HttpMethod);
    }
}
