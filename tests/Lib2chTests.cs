using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Web;
using Quarivex.lib.lib2ch;
using Quarivex.lib.log;
using Xunit;

public class Lib2chTests : IDisposable
{
    static readonly Encoding Sjis = Encoding.GetEncoding("shift_jis");
    readonly HttpListener listener = new HttpListener();
    // Path -> Shift_JIS body; a missing path answers 404.
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly string url;
    string lastPost;

    public Lib2chTests()
    {
        // Binding to port 0 gets a free port. The probe is stopped so that HttpListener can take
        // the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        // An HttpListener prefix must end with "/".
        listener.Prefixes.Add(url);
        listener.Start();
        // A background thread, so the server never keeps the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Closing the listener makes GetContext throw, which ends the Serve loop.
    /// </summary>
    public void Dispose() { listener.Close(); }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            // Only the body of the last POST is kept.
            if (c.Request.HttpMethod == "POST") lastPost = new StreamReader(c.Request.InputStream).ReadToEnd();
            byte[] body;
            // Locked because Set runs on the test thread while this runs on the server thread.
            lock (files) files.TryGetValue(c.Request.Url.AbsolutePath, out body);
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }

    /// <summary>
    /// Null stores no body, so the path answers 404, as for a removed file.
    /// </summary>
    void Set(string path, string text) { lock (files) files[path] = text == null ? null : Sjis.GetBytes(text); }

    ThreadInfo Thread1() => new ThreadInfo(new ThreadListInfo { boardUrl = url + "live/", datFile = "1700000000.dat", title = "t" });

    class ListLogger : Logger
    {
        public List<string> lines = new List<string>();
        public bool closed;
        /// <summary>
        /// Each line is slowed by 1 ms, so end() has a queue left to drain.
        /// </summary>
        public override void logWrite(LoggerInfo info) { Thread.Sleep(1); lines.Add(info.content); }
        public override void close() { closed = true; }
    }

    [Fact]
    public void SubjectListAndKeyword()
    {
        // Each line is "dat<>title (count)". The count is split off the title, and "&amp;" is
        // decoded.
        Set("/live/subject.txt", "1700000200.dat<>実況 part2 &amp; more (12)\n1700000100.dat<>雑談 (1000)\n1700000000.dat<>実況 part1 (3)\n");
        var board = new Board2chInfo(url + "live", Board2chType.NICH);
        var all = board.getThreadList();
        Assert.Equal("live", board.boardName);
        Assert.Equal(3, all.Count);
        Assert.Equal("1700000200.dat", all[0].datFile);
        Assert.Equal("実況 part2 & more", all[0].title);
        Assert.Equal(12, all[0].count);
        // createDate is the dat name read as Unix seconds in UTC and shown in local time.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 16, 40, DateTimeKind.Utc).ToLocalTime(), all[0].createDate);
        // ToString gives the title with its count.
        Assert.Equal("実況 part1 (3)", all[2].ToString());
        // A plain keyword is a substring match, and the result keeps the order of subject.txt.
        Assert.Equal(new[] { "1700000200.dat", "1700000000.dat" }, board.getThreadList("実況", false).Select(t => t.datFile));
        // Only "part1" is at the end of its title; the part2 title goes on after the number.
        Assert.Equal("1700000000.dat", Assert.Single(board.getThreadList(@"part\d$", true)).datFile);
    }

    [Fact]
    public void DatReadsOnlyNewPosts()
    {
        // The fields are name, mail, date with ID, body and title. In the body, <br> becomes a
        // newline, entities are decoded, other tags are dropped, and spaces around text are
        // trimmed.
        string l1 = "名無しさん<>sage<>2024/01/02(火) 12:34:56.78 ID:abCD1234<> こんにちは <br> &gt;&gt;1 <a href=\"x\">ok</a> <>実況\n";
        string l2 = "<b>コテ</b><><>24/01/02 12:35 ID:zz<> 二つ目 <>\n";
        string l3 = "n<><>あぼーん<>あぼーん<>\n";
        Set("/live/dat/1700000000.dat", l1 + l2);
        var t = Thread1();
        var log = new ListLogger();
        t.logger = log;

        var a = t.getArticleInfoList();
        Assert.Equal(2, a.Count);
        Assert.Equal(1, a[0].no);
        Assert.Equal("名無しさん", a[0].name);
        Assert.Equal("sage", a[0].mail);
        Assert.Equal("abCD1234", a[0].id);
        // The fraction .78 is read as 780 ms.
        Assert.Equal(new DateTime(2024, 1, 2, 12, 34, 56, 780), a[0].date);
        Assert.Equal("こんにちは\n>>1 ok", a[0].message);
        Assert.Equal("コテ", a[1].name);
        // A two-digit year 24 is read as 2024, and missing seconds are read as 0.
        Assert.Equal(new DateTime(2024, 1, 2, 12, 35, 0), a[1].date);

        // An unterminated last line is not read yet; a copy sent to the other process keeps the position.
        Set("/live/dat/1700000000.dat", l1 + l2 + l3 + "half");
        var b = Assert.Single(t.getArticleInfoList());
        // Only post 3 is new. Its date field cannot be read, so date is MinValue.
        Assert.Equal(3, b.no);
        Assert.Equal(DateTime.MinValue, b.date);
        var ms = new MemoryStream();
        new BinaryFormatter().Serialize(ms, t);
        ms.Position = 0;
        var copy = (ThreadInfo)new BinaryFormatter().Deserialize(ms);
        // The logger is not serialized. The copy reads nothing because the file has not grown
        // since the original's last read.
        Assert.Null(copy.logger);
        Assert.Empty(copy.getArticleInfoList());
        Assert.False(t.datOut);

        log.end();
        // The logger gets each complete raw line exactly once, without its newline. The
        // unterminated "half" is never logged.
        Assert.Equal(new[] { l1, l2, l3 }.Select(l => l.TrimEnd('\n')), log.lines);
        Assert.True(log.closed);
    }

    [Fact]
    public void FullOrGoneThreadIsDatOut()
    {
        Set("/live/dat/1700000000.dat", string.Concat(Enumerable.Repeat("a<><>2024/01/02 00:00:00 ID:x<> m <>\n", 1000)));
        var t = Thread1();
        Assert.Equal(1000, t.getArticleInfoList().Count);
        Assert.True(t.datOut);

        Set("/live/dat/1700000000.dat", null);
        var gone = Thread1();
        Assert.Empty(gone.getArticleInfoList());
        Assert.True(gone.datOut);
    }

    [Fact]
    public void WriteResultCodes()
    {
        var t = Thread1();
        Set("/test/bbs.cgi", "<html><head><title>書きこみました。</title></head><body>ok<!-- 2ch_X:true --></body></html>");
        // A success page returns 0. The form is Shift_JIS and carries the board name, the dat name
        // without ".dat" as key, and the given time.
        Assert.Equal(0, t.write("名前", "sage", "本文 & テスト", 1700000500));
        var form = HttpUtility.ParseQueryString(lastPost, Sjis);
        Assert.Equal("live", form["bbs"]);
        Assert.Equal("1700000000", form["key"]);
        Assert.Equal("1700000500", form["time"]);
        Assert.Equal("名前", form["FROM"]);
        Assert.Equal("sage", form["mail"]);
        Assert.Equal("本文 & テスト", form["MESSAGE"]);

        Set("/test/bbs.cgi", "<html><head><title>■ 書き込み確認 ■</title></head><body>確認してください<!-- 2ch_X:cookie --></body></html>");
        // A 2ch_X:cookie page returns 2, and its body text becomes ErrorMessage.
        Assert.Equal(2, t.write("", "", "x", 0));
        Assert.Equal("確認してください", t.ErrorMessage);

        Set("/test/bbs.cgi", "<html><head><title>ＥＲＲＯＲ！</title></head><body><b>ERROR: 本文がありません。</b></body></html>");
        // An ERROR page returns -1, and its bold text becomes ErrorMessage.
        Assert.Equal(-1, t.write("", "", "", 0));
        Assert.Equal("ERROR: 本文がありません。", t.ErrorMessage);

        Set("/test/bbs.cgi", null);
        // A failed request also returns -1, with a non-empty message.
        Assert.Equal(-1, t.write("", "", "x", 0));
        Assert.NotEmpty(t.ErrorMessage);
    }

    [Fact]
    public void LoggerEndWritesAllQueued()
    {
        var log = new ListLogger();
        log.start();
        // Calling start twice does no harm.
        log.start();
        for (int i = 0; i < 30; i++) log.info("line" + i);
        log.end();
        Assert.Equal(Enumerable.Range(0, 30).Select(i => "line" + i), log.lines);
        // After end(), the queue is empty, every line is written in order, and the logger is
        // closed.
        Assert.Empty(log.logList);
        Assert.True(log.closed);
    }
}
