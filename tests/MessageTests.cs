using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using Quarivex.lib.lib2ch;
using Xunit;

// Runs a form with its own message pump on an STA thread; shared with ProgramTests.
static class Ui
{
    public static T Run<T>(Func<T> make) where T : Form { Thread th; return Run(make, out th); }

    public static T Run<T>(Func<T> make, out Thread th) where T : Form
    {
        T form = null;
        var shown = new ManualResetEvent(false);
        th = new Thread(() => { form = make(); form.Shown += (s, e) => shown.Set(); Application.Run(form); })
        { IsBackground = true };
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        Assert.True(shown.WaitOne(20000), "form did not load");
        return form;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static TcpListener Listen(int port)
    {
        var l = new TcpListener(Dns.GetHostEntry("localhost").AddressList[0], port);
        l.Start();
        return l;
    }

    public static RealiveMessage Take(TcpListener l, int ms = 15000)
    {
        var accept = l.AcceptTcpClientAsync();
        Assert.True(accept.Wait(ms), "no message came");
        using (var c = accept.Result)
            return (RealiveMessage)new BinaryFormatter().Deserialize(c.GetStream());
    }

    public static void Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
        Assert.True(done(), what);
    }
}

public class MessageTests
{
    [Fact]
    public void StartAndCommentMessagesReachHandlersOnFormThread()
    {
        Thread ui;
        var form = Ui.Run(() => new Form(), out ui);
        int port = Ui.FreePort();
        var worker = new RealiveMessageWorker(form, port);
        var got = new List<RealiveMessage>();
        var threads = new List<int>();
        worker.onRealiveStart = m => { got.Add(m); threads.Add(Thread.CurrentThread.ManagedThreadId); };
        worker.onReceiveComment = m => { got.Add(m); threads.Add(Thread.CurrentThread.ManagedThreadId); };
        worker.doStart();
        try
        {
            var info = new RealiveInfo { RealiveName = "live" };
            info.liveMedia.HashTag = "#tag";
            var history = new RealiveHistory { historyId = "h1", realiveInfo = info, optionInfo = new OptionInfo() };
            history.ngList.Add(new NGInfo { ngType = NGInfoType.ID, text = "x" });
            Thread.Sleep(500); // the listener starts on its own thread
            new RealiveStartMessage { realiveHistory = history, tcpPort = 1234, appProcessId = 42, iniFileInfo = new IniFileInfo { mainTcpPort = 5 } }.sendTcp(port);
            new ReceiveCommentMessage { datOut = true, articleList = new List<ArticleInfo> {
                new ArticleInfo { no = 1, id = "a", message = "one" }, new ArticleInfo { no = 2, id = "b", message = "二" } } }.sendTcp(port);
            Ui.Until(() => got.Count == 2, "both handlers ran");

            var start = Assert.IsType<RealiveStartMessage>(got[0]);
            Assert.Equal(1234, start.tcpPort);
            Assert.Equal(42, start.appProcessId);
            Assert.Equal(5, start.iniFileInfo.mainTcpPort);
            Assert.Equal("live", start.realiveHistory.realiveInfo.RealiveName);
            Assert.Equal("x", Assert.Single(start.realiveHistory.ngList).text);
            var batch = Assert.IsType<ReceiveCommentMessage>(got[1]);
            Assert.True(batch.datOut);
            Assert.Equal(new[] { "one", "二" }, batch.articleList.ConvertAll(a => a.message));
            Assert.All(threads, t => Assert.Equal(ui.ManagedThreadId, t));
        }
        finally { worker.doEnd(); }
    }
}
