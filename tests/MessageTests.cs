/*
 * Tests that serialized messages reach the right handlers and that the controller form ends
 * sessions cleanly. The static Ui helper is shared with ProgramTests. It starts a form on its own
 * STA thread with a message pump, finds free loopback ports, reads one BinaryFormatter-serialized
 * RealiveMessage from a listener and polls a condition until it holds. The tests send messages
 * over TCP to a RealiveMessageWorker bound to a form and check which handler ran, on which thread
 * and with what content. They also check that StreamString joins a pipe string that arrives in
 * pieces, and they drive the controller's process list through a session end, a timed end and
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.lib.data;
using DalvoDex.overlay.message;
using DalvoDex.overlay.pipe;
using DalvoDex.overlay.view.form;
using Quarivex.lib.lib2ch;
using Xunit;

// Runs a form with its own message pump on an STA thread; shared with ProgramTests.
static class Ui
{
    /// <summary>
    /// Overload for callers that don't need the UI thread; the out thread is thrown away.
    /// </summary>
    public static T Run<T>(Func<T> make) where T : Form { Thread th; return Run(make, out th); }

    public static T Run<T>(Func<T> make, out Thread th) where T : Form
    {
        T form = null;
        var shown = new ManualResetEvent(false);
        // The form is made inside the new thread so that thread owns it. Shown fires only after
        // Application.Run starts pumping, so the event marks the form as ready for Invoke calls.
        th = new Thread(() => { form = make(); form.Shown += (s, e) => shown.Set(); Application.Run(form); })
        { IsBackground = true };
        // Windows Forms needs a single-threaded apartment, and the apartment must be set before
        // Start.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        // Waits up to 20 seconds. The form variable is assigned before Shown can fire, so it is
        // non-null once the wait succeeds.
        Assert.True(shown.WaitOne(20000), "form did not load");
        return form;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port; the listener is stopped at once so the
        // caller can bind that number.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static TcpListener Listen(int port)
    {
        // Binds to the first address localhost resolves to, not to IPAddress.Loopback as FreePort
        // does.
        var l = new TcpListener(Dns.GetHostEntry("localhost").AddressList[0], port);
        l.Start();
        return l;
    }

    public static RealiveMessage Take(TcpListener l, int ms = 15000)
    {
        // Each call accepts one connection, reads one serialized object from it and disposes the
        // client. A timeout fails the test instead of blocking it.
        var accept = l.AcceptTcpClientAsync();
        Assert.True(accept.Wait(ms), "no message came");
        using (var c = accept.Result)
            return (RealiveMessage)new BinaryFormatter().Deserialize(c.GetStream());
    }

    public static void Until(Func<bool> done, string what)
    {
        // Polls every 100 ms up to 150 times, about 15 seconds, then checks once more so the
        // assertion reports the final state.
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
        // The UI thread is kept so the threads the handlers ran on can be compared with it.
        var form = Ui.Run(() => new Form(), out ui);
        int port = Ui.FreePort();
        var worker = new RealiveMessageWorker(form, port);
        var got = new List<RealiveMessage>();
        var threads = new List<int>();
        // Each handler records the message and its thread id. The test later expects every call on
        // the form's thread, so the worker must marshal onto the form instead of calling from its
        // listener thread.
        worker.onRealiveStart = m => { got.Add(m); threads.Add(Thread.CurrentThread.ManagedThreadId); };
        worker.onReceiveComment = m => { got.Add(m); threads.Add(Thread.CurrentThread.ManagedThreadId); };
        // doStart begins listening on the port; doEnd in the finally stops it even when an
        // assertion fails.
        worker.doStart();
        try
        {
            var info = new RealiveInfo { RealiveName = "live" };
            info.liveMedia.HashTag = "#tag";
            var history = new RealiveHistory { historyId = "h1", realiveInfo = info, optionInfo = new OptionInfo() };
            history.ngList.Add(new NGInfo { ngType = NGInfoType.ID, text = "x" });
            Thread.Sleep(500); // the listener starts on its own thread
            // The start message carries a nested history with an NG entry, so the check covers the
            // whole object graph surviving serialization.
            new RealiveStartMessage { realiveHistory = history, tcpPort = 1234, appProcessId = 42, iniFileInfo = new IniFileInfo { mainTcpPort = 5 } }.sendTcp(port);
            // The second article's text is non-ASCII, so the round trip covers more than ASCII
            // strings.
            new ReceiveCommentMessage { datOut = true, articleList = new List<ArticleInfo> {
                new ArticleInfo { no = 1, id = "a", message = "one" }, new ArticleInfo { no = 2, id = "b", message = "二" } } }.sendTcp(port);
            Ui.Until(() => got.Count == 2, "both handlers ran");

            // Results are read by index, so the start message must reach its handler before the
            // comment batch does.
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

    /// <summary>
    /// A subclass defined in the test assembly. The worker must not deliver it, even though it is a
    /// RealiveEndMessage.
    /// </summary>
    [Serializable]
    public class OtherEndMessage : RealiveEndMessage { }

    [Fact]
    public void PortTakesOnlyTheProgramsMessageTypes()
    {
        var form = Ui.Run(() => new Form());
        int port = Ui.FreePort();
        var worker = new RealiveMessageWorker(form, port);
        var got = new List<RealiveMessage>();
        worker.onRealiveEnd = m => got.Add(m);
        worker.onCommandLine = m => got.Add(m);
        worker.onOptionModify = m => got.Add(m);
        worker.doStart();
        try
        {
            Thread.Sleep(500);
            // Sent first. If the worker accepted subtypes, this would reach onRealiveEnd and the
            // count would become four.
            new OtherEndMessage { tcpPort = 1 }.sendTcp(port);
            new RealiveCommandLineMessage { args = new[] { "s.xml" } }.sendTcp(port);
            new OptionModifyMessage { optionInfo = new OptionInfo { normalSize = 30 } }.sendTcp(port);
            new RealiveEndMessage { tcpPort = 2 }.sendTcp(port);
            // Waits for the three expected messages, then sleeps so that a late fourth one would
            // be caught by the count check.
            Ui.Until(() => got.Count >= 3, "messages arrived");
            Thread.Sleep(300);
            // Only the three program types remain, in send order, which shows the subclass was
            // dropped.
            Assert.Equal(new[] { "s.xml" }, Assert.IsType<RealiveCommandLineMessage>(got[0]).args);
            Assert.Equal(30, Assert.IsType<OptionModifyMessage>(got[1]).optionInfo.normalSize);
            Assert.Equal(2, Assert.IsType<RealiveEndMessage>(got[2]).tcpPort);
            Assert.Equal(3, got.Count);
        }
        finally { worker.doEnd(); }
    }

    [Fact]
    public void PipeStringArrivingInChunksIsReadWhole()
    {
        // An anonymous pipe pair inside one process: the server writes, and the client reads
        // through the handle the server exposes.
        using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
        using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
        {
            // Encoding.Unicode is UTF-16, so the seven characters take 14 bytes.
            byte[] body = Encoding.Unicode.GetBytes("実況のコメント");
            var writer = new Thread(() =>
            {
                // A two-byte length prefix with the high byte first: 0, then 14. Because the high
                // byte is written as 0, the body must stay under 256 bytes.
                server.Write(new byte[] { 0, (byte)body.Length }, 0, 2);
                // The first 6 bytes go out, then a pause, then the other 8. ReadString must keep
                // reading until all 14 bytes arrive instead of returning what a single read gave.
                server.Write(body, 0, 6);
                Thread.Sleep(300);
                server.Write(body, 6, body.Length - 6);
            });
            writer.Start();
            string text = new StreamString(client).ReadString();
            writer.Join();
            Assert.Equal("実況のコメント", text);
        }
    }

    [Fact]
    public void ControllerClosesAndEndsSessionsWithoutAppInfoOrLiveHelper()
    {
        // Its own session is windowless: no helper process.
        var ini = new IniFileInfo { mainTcpPort = Ui.FreePort() };
        var options = new OptionInfo();
        // Controller starts the main form with its boot session and its own listener on
        // mainTcpPort.
        var form = ProgramTests.Controller(ini, options);
        var list = form.processList.processList;
        // Builds a process entry from a history id, session info and port, with no helper process.
        Func<string, RealiveInfo, int, RealiveProcessInfo> entry = (id, info, port) =>
            new RealiveProcessInfo(new RealiveHistory { historyId = id, realiveInfo = info }) { tcpPort = port };
        var locked = new RealiveInfo();
        // The lock-on process exits almost at once, so it has already ended by the time the end
        // message is handled.
        locked.appInfo.lockOnInfo = new LockOnInfo { LockOnProcess = Process.Start("/bin/true") };
        int portA = Ui.FreePort();
        // noApp has a null appInfo, so handling the end message must walk past that entry without
        // reading its application info.
        RealiveProcessInfo a = entry("a", locked, portA), noApp = entry("b", new RealiveInfo { appInfo = null }, Ui.FreePort());
        // The list belongs to the form thread, so it is changed through Invoke.
        form.Invoke(new Action(() => list.AddRange(new[] { a, noApp })));

        // The locked-on session's engine ends while another session has no application info.
        new RealiveEndMessage { tcpPort = portA }.sendTcp(ini.mainTcpPort);
        // Only a, whose port matches the message, is expected to leave the list.
        Ui.Until(() => !form.processList.processList.Contains(a), "ended session removed");

        // A windowless session whose end time has passed is ended by the controller itself.
        var timed = new RealiveInfo();
        // endDate is the current time and auto-end is on, so the end is already due when the
        // controller next checks it.
        timed.scheduleInfo.once = new RealiveScheduleOnceInfo { isEndDate = true, autoEndMode = true, endDate = DateTime.Now };
        var d = entry("d", timed, 0);
        form.Invoke(new Action(() => list.Add(d)));
        Ui.Until(() => !list.Contains(d), "windowless session ended at its end time");

        // Settings and shutdown: a helper that takes messages but exits before the timeout, beside sessions with no helper.
        int portC = Ui.FreePort();
        // A listener on portC accepts connections sent to entry c, so those sends don't fail;
        // nothing is read from it.
        var helperPort = Ui.Listen(portC);
        var c = entry("c", new RealiveInfo(), portC);
        // The process exits after about one second, so allEnd sees it end before its timeout.
        c.realiveProcess = Process.Start("sleep", "1");
        form.Invoke(new Action(() => list.Add(c)));
        form.Invoke(new Action(() => form.processList.sendOptionInfo(options)));
        // allEnd runs on the form thread and must leave the list empty; the listener is stopped
        // either way.
        try { form.Invoke(new Action(() => form.processList.allEnd())); }
        finally { helperPort.Stop(); }
        Assert.Empty(list);
    }
}
