using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DalvoDex.share.advertise;
using Quarivex.lib.amazon;
using Xunit;

public class AdsTests
{
    [Fact]
    public void SignKnownRequest()
    {
        // The documented signature version 2 example: parameters sort by ordinal order
        // (AWSAccessKeyId before AssociateTag), values are RFC 3986 encoded.
        var helper = new SignedRequestHelper("AKIAIOSFODNN7EXAMPLE", "1234567890", "webservices.amazon.com");
        var param = new Dictionary<string, string>();
        param["Service"] = "AWSECommerceService";
        param["Operation"] = "ItemLookup";
        param["ItemId"] = "0679722769";
        param["ResponseGroup"] = "Images,ItemAttributes,Offers,Reviews";
        param["Version"] = "2013-08-01";
        param["AssociateTag"] = "mytag-20";
        param["Timestamp"] = "2014-08-18T12:00:00Z";

        Assert.Equal("http://webservices.amazon.com/onca/xml?AWSAccessKeyId=AKIAIOSFODNN7EXAMPLE"
            + "&AssociateTag=mytag-20&ItemId=0679722769&Operation=ItemLookup"
            + "&ResponseGroup=Images%2CItemAttributes%2COffers%2CReviews&Service=AWSECommerceService"
            + "&Timestamp=2014-08-18T12%3A00%3A00Z&Version=2013-08-01"
            + "&Signature=j7bZM0LXZ9eXeZruTqWm2DIvDYVUU3wxPPpp%2BiXxzQc%3D", helper.Sign(param));

        // Without a Timestamp the current UTC time is added; the caller's dictionary is untouched.
        param.Remove("Timestamp");
        string url = helper.Sign(param);
        Assert.Matches(@"&Timestamp=\d{4}-\d\d-\d\dT\d\d%3A\d\d%3A\d\dZ&", url);
        Assert.False(param.ContainsKey("Timestamp"));
        Assert.False(param.ContainsKey("AWSAccessKeyId"));
    }

    [Fact]
    public void OverlayKeywordsPickSearchWords()
    {
        ThroughProxy(queries =>
        {
            var worker = new AdsenseWorker();
            worker.initOverlay();

            // "サッカー" is cut out of the word, the pieces around it are kept, digits and episode
            // markers are dropped, later pieces go first, NG words are never searched.
            worker.amazonSearchWithOverlay(new string[] { "日本代表サッカー中継 第3話", "sex" });
            Assert.Single(queries);
            var q = HttpUtility.ParseQueryString(queries[0], Encoding.UTF8);
            Assert.Equal("4", q["keycount"]);
            Assert.Equal(new[] { "中継", "中継 ", "日本代表", "サッカー" },
                new[] { q["key1"], q["key2"], q["key3"], q["key4"] });

            // The word and the only overlay keyword were used already: no second search.
            worker.amazonSearchWithOverlay(new string[] { "日本代表" });
            Assert.Single(queries);
        });
    }

    [Fact]
    public void AdSearchesInARowDoNotWaitOnEachOther()
    {
        ThroughProxy(queries =>
        {
            // One worker serves every session: each search must give its connection back.
            var worker = new AdsenseWorker();
            worker.initOverlay();
            var searches = Task.Run(() => { for (int i = 0; i < 5; i++) worker.amazonSearchWithOverlay(new[] { "番組" + i }); });
            Assert.True(searches.Wait(20000), "an ad search waited on an earlier one");
            Assert.Equal(5, queries.Count);
        });
    }

    [Fact]
    public void RefusedScheduleLeavesAdPickWorking()
    {
        ThroughProxy(queries =>
        {
            // The schedule server answers the hourly fetch with a non-success status.
            var worker = new AdsenseWorker();
            worker.init();
            Ui.Until(() => queries.Contains("tclist"), "the schedule was not asked for");
            worker.end();
            Assert.Null(worker.select());
        });
    }

    // Runs the body with the ad servers reached through ServeProxy, which records the searches.
    private static void ThroughProxy(Action<List<string>> body)
    {
        var queries = new List<string>();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = new Thread(() => ServeProxy(listener, queries)) { IsBackground = true };
        server.Start();
        IWebProxy oldProxy = WebRequest.DefaultWebProxy;
        // Local addresses bypass it, so other tests talking to 127.0.0.1 meanwhile are not affected.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/", true);
        try
        {
            body(queries);
        }
        finally
        {
            WebRequest.DefaultWebProxy = oldProxy;
            listener.Stop();
        }
    }

    // A minimal proxy: keywords.xml holds one keyword, amazon.php queries are recorded, tclist.php
    // refuses.
    private static void ServeProxy(TcpListener listener, List<string> queries)
    {
        try
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        int b = stream.ReadByte();
                        if (b < 0) break;
                        head.Append((char)b);
                    }
                    Uri uri = new Uri(head.ToString().Split(' ')[1]);
                    string body = "";
                    if (uri.AbsolutePath == "/keywords.xml")
                    {
                        body = "<keywords><keyword>サッカー</keyword></keywords>";
                    }
                    else if (uri.AbsolutePath == "/amazon.php")
                    {
                        lock (queries) queries.Add(uri.Query.TrimStart('?'));
                        body = "<ItemSearchResponse><Items></Items></ItemSearchResponse>";
                    }
                    else if (uri.AbsolutePath == "/tclist.php")
                    {
                        int length = int.Parse(Regex.Match(head.ToString(), @"Content-Length: (\d+)").Groups[1].Value);
                        for (int i = 0; i < length; i++) stream.ReadByte();
                        lock (queries) queries.Add("tclist");
                        body = "{\"status\":\"error\",\"scheduleList\":[{\"title\":\"t\",\"url\":\"http://x/\",\"content\":\"c\"}]}";
                    }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\n"
                        + "Content-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(data, 0, data.Length);
                }
            }
        }
        catch (Exception)
        {
            // listener stopped
        }
    }
}
