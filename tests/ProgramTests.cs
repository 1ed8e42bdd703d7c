using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalvoDex.overlay;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using DalvoDex.overlay.view.form;
using Quarivex.lib.lib2ch;
using Quarivex.lib.twitter;
using Xunit;

public class ProgramTests
{
    static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    static string Tweet(string user, string text) =>
        "{\"id_str\":\"1\",\"text\":\"" + text + "\",\"created_at\":\"" +
        DateTime.UtcNow.AddMinutes(1).ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture) +
        "\",\"user\":{\"id_str\":\"9\",\"screen_name\":\"" + user + "\"}}";

    [Fact]
    public void EngineStartsSessionAndShowsComments()
    {
        int enginePort = Ui.FreePort(), mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        var form = Ui.Run(() => new TCEngineForm(enginePort, mainPort));
        try
        {
            var hello = Assert.IsType<RealiveAppRequestMessage>(Ui.Take(main));
            Assert.Equal(enginePort, hello.tcpPort);

            var info = new RealiveInfo { RealiveName = "tw" };
            info.liveMedia.media = LiveMediaEnum.Twitter;
            info.liveMedia.HashTag = "#tc";
            var history = new RealiveHistory { historyId = "e1", realiveInfo = info, optionInfo = new OptionInfo() };
            history.ngList.Add(new NGInfo { ngType = NGInfoType.ID, text = "spammer" });
            new RealiveStartMessage { realiveHistory = history, tcpPort = enginePort, iniFileInfo = new IniFileInfo(),
                appProcessId = Process.GetCurrentProcess().Id }.sendTcp(enginePort);
            Ui.Until(() => Field(form, "viewWorker") != null, "view worker made");
            var view = Assert.IsType<TwitterViewWorker>(Field(form, "viewWorker"));
            Assert.Equal(enginePort, view.tcpPort);

            string json = "{\"statuses\":[" + Tweet("fan", "#tc hello") + "," + Tweet("spammer", "#tc buy") + "," +
                Tweet("fan", "other tag") + "]}";
            new ReceiveCommentMessage { statusResult = new TwitterStatusResult { jsonData = json } }.sendTcp(enginePort);
            Ui.Until(() => view.graphViewCommentList.Count > 0, "comment reached the view worker");
            Thread.Sleep(300); // the NG'd poster and the post without the hashtag stay out
            Assert.Equal(new[] { "#tc hello" }, view.graphViewCommentList.ToArray().Select(c => c.Text));
        }
        finally { main.Stop(); }
    }

    // A board that accepts every post and keeps the last body.
    class Board : IDisposable
    {
        public readonly string url = "http://127.0.0.1:" + Ui.FreePort() + "/";
        public string lastPost;
        readonly HttpListener listener = new HttpListener();
        public Board()
        {
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() => {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    lastPost = new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] body = Encoding.GetEncoding("shift_jis").GetBytes("<html><head><title>書きこみました。</title></head></html>");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
    }

    static RealiveProcessInfo Session(int port, string logDir)
    {
        var history = new RealiveHistory { historyId = "s" + port, realiveInfo = new RealiveInfo { RealiveName = "s" + port }, optionInfo = new OptionInfo() };
        history.optionInfo.realive.LiveCommentPath = logDir;
        var p = new RealiveProcessInfo(history) { tcpPort = port };
        p.realiveDataWorker = new NichDataWorker(p);
        return p;
    }

    [Fact]
    public void ControllerRoutesThreadChoiceAndPostBySessionPort()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // OnLoad starts this session file: a windowless board session locked on to /bin/true.
        string file = Path.Combine(dir, "session.xml");
        File.WriteAllText(file, "<RealiveInfo><RealiveName>boot</RealiveName><appInfo><appPath>/bin/true</appPath></appInfo>" +
            "<realiveRunMode>TCENGINE</realiveRunMode></RealiveInfo>");
        var ini = new IniFileInfo { mainTcpPort = Ui.FreePort() };
        var options = new OptionInfo();
        options.realive.LiveCommentPath = dir;
        using (var board = new Board())
        {
            var form = Ui.Run(() => new RealiveMainForm(ini, options, new[] { file }));
            int portA = Ui.FreePort(), portB = Ui.FreePort();
            RealiveProcessInfo a = Session(portA, dir), b = Session(portB, dir);
            form.Invoke(new Action(() => form.processList.processList.AddRange(new[] { a, b })));
            Assert.Equal("boot", form.processList.processList[0].realiveHistory.realiveInfo.RealiveName);
            Func<string, ThreadInfo> thread = dat => new ThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = dat, title = dat });

            new NichThreadInfoMessage { tcpPort = portB, threadInfo = thread("222.dat") }.sendTcp(ini.mainTcpPort);
            new NichThreadInfoMessage { tcpPort = portA, threadInfo = thread("111.dat") }.sendTcp(ini.mainTcpPort);
            var wa = (NichDataWorker)a.realiveDataWorker;
            var wb = (NichDataWorker)b.realiveDataWorker;
            Ui.Until(() => wa.currentThreadInfo != null && wb.currentThreadInfo != null, "both sessions got a thread");
            Assert.Equal("111.dat", wa.currentThreadInfo.datFile);
            Assert.Equal("222.dat", wb.currentThreadInfo.datFile);

            var answer = Ui.Listen(portA);
            try
            {
                new PostCommentRequestMessage { tcpPort = portA, title = "n", comment = "hello" }.sendTcp(ini.mainTcpPort);
                var res = Assert.IsType<PostCommentResponseMessage>(Ui.Take(answer));
                Assert.Equal(0, res.responseCode);
                Assert.Contains("key=111&", board.lastPost);
                Assert.Contains("MESSAGE=hello", board.lastPost);
            }
            finally { answer.Stop(); }
        }
    }
}
