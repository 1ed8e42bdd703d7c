/*
 * Drives the program's main parts end to end over loopback sockets and a local HTTP board. The
 * engine form is started with its own port and the controller's port. It greets the controller,
 * takes a start message and shows filtered tweets, and text typed into its post box becomes a post
 * request that a board data worker turns into a form post. Board view workers are checked for
 * closing the thread dialog, handing over from a finished thread to the next, and a thread chosen
 * during that hand-over; a data worker is checked to send a full batch of posts once. The
 * controller form is checked to route thread and post messages to the session whose port they
 * name, and private fields are read by reflection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
    /// <summary>
    /// Reads a private instance field by name; a wrong name gives a null FieldInfo and the call
    /// throws.
    /// </summary>
    static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    /// <summary>
    /// Builds one status as JSON. created_at is one minute from now, written with a +0000 offset in
    /// the invariant culture. Text is inserted unescaped, so it must not contain quotes.
    /// </summary>
    static string Tweet(string user, string text) =>
        "{\"id_str\":\"1\",\"text\":\"" + text + "\",\"created_at\":\"" +
        DateTime.UtcNow.AddMinutes(1).ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture) +
        "\",\"user\":{\"id_str\":\"9\",\"screen_name\":\"" + user + "\"}}";

    [Fact]
    public void EngineStartsSessionAndShowsComments()
    {
        // The engine listens on enginePort and reports to mainPort, where the test listens in
        // place of the controller.
        int enginePort = Ui.FreePort(), mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        var form = Ui.Run(() => new TCEngineForm(enginePort, mainPort));
        try
        {
            // The engine's first message is a request that carries its own port.
            var hello = Assert.IsType<RealiveAppRequestMessage>(Ui.Take(main));
            Assert.Equal(enginePort, hello.tcpPort);

            var info = new RealiveInfo { RealiveName = "tw" };
            info.liveMedia.media = LiveMediaEnum.Twitter;
            info.liveMedia.HashTag = "#tc";
            var history = new RealiveHistory { historyId = "e1", realiveInfo = info, optionInfo = new OptionInfo() };
            history.ngList.Add(new NGInfo { ngType = NGInfoType.ID, text = "spammer" });
            // appProcessId is the test process, which stays alive for the whole test.
            new RealiveStartMessage { realiveHistory = history, tcpPort = enginePort, iniFileInfo = new IniFileInfo(),
                appProcessId = Process.GetCurrentProcess().Id }.sendTcp(enginePort);
            // The view worker appears only after the start message is handled, so the test polls
            // the private field.
            Ui.Until(() => Field(form, "viewWorker") != null, "view worker made");
            var view = Assert.IsType<TwitterViewWorker>(Field(form, "viewWorker"));
            Assert.Equal(enginePort, view.tcpPort);

            // Three statuses: one to show, one from the NG'd id and one without the hashtag.
            string json = "{\"statuses\":[" + Tweet("fan", "#tc hello") + "," + Tweet("spammer", "#tc buy") + "," +
                Tweet("fan", "other tag") + "]}";
            new ReceiveCommentMessage { statusResult = new TwitterStatusResult { jsonData = json } }.sendTcp(enginePort);
            Ui.Until(() => view.graphViewCommentList.Count > 0, "comment reached the view worker");
            Thread.Sleep(300); // the NG'd poster and the post without the hashtag stay out
            // ToArray copies the list before it is read, because the view worker may change it in
            // the meantime.
            Assert.Equal(new[] { "#tc hello" }, view.graphViewCommentList.ToArray().Select(c => c.Text));

            // A poster the penalty rule put out stays out when the controller sends a new NG list.
            var engineHistory = (RealiveHistory)Field(form, "realiveHistory");
            string flood = string.Join(",", Enumerable.Repeat(Tweet("flooder", "#tc flood"), 11));
            new ReceiveCommentMessage { statusResult = new TwitterStatusResult { jsonData = "{\"statuses\":[" + flood + "]}" } }.sendTcp(enginePort);
            Ui.Until(() => engineHistory.ngList.ToArray().Any(n => n.isPenultyOut && n.text == "flooder"), "flooder put out");
            // The reference is kept so that a replaced list can be told apart from the same list
            // changed in place.
            var before = engineHistory.ngList;
            new RealiveModifyMessage { ngList = new System.Collections.Generic.List<NGInfo> { new NGInfo { ngType = NGInfoType.COMMENT, text = "buy" } } }.sendTcp(enginePort);
            Ui.Until(() => engineHistory.ngList != before, "new NG list taken");
            // The new list's entry comes first, and the penalty entry is kept after it, still
            // marked.
            Assert.Equal(new[] { "buy", "flooder" }, engineHistory.ngList.Select(n => n.text));
            Assert.True(engineHistory.ngList[1].isPenultyOut);
        }
        finally { main.Stop(); }
    }

    [Fact]
    public void PostTypedInEngineBoxReachesBoard()
    {
        int enginePort = Ui.FreePort(), mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        var form = Ui.Run(() => new TCEngineForm(enginePort, mainPort));
        string dir = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            Assert.IsType<RealiveAppRequestMessage>(Ui.Take(main));
            // The controls must be touched on the form thread, hence Invoke; they are found
            // through their private field names.
            form.Invoke(new Action(() =>
            {
                ((TextBox)Field(form, "txtTitle")).Text = "名無し";
                ((TextBox)Field(form, "txtCommand")).Text = "sage";
                ((TextBox)Field(form, "txtComment")).Text = "こんにちは";
                // Finds the post button by its caption and clicks it.
                form.Controls.OfType<Button>().Single(b => b.Text == "書き込み").PerformClick();
            }));
            // The click sends the request to the controller's port, and the request carries the
            // engine's port so a reply can find its way back.
            var request = Assert.IsType<PostCommentRequestMessage>(Ui.Take(main));
            Assert.Equal(enginePort, request.tcpPort);

            // As the controller hands it to the session's data worker.
            using (var board = new Board())
            {
                // A session with a board data worker that logs into the temp folder; no process is
                // started.
                var worker = (NichDataWorker)Session(enginePort, dir).realiveDataWorker;
                worker.setThreadInfo(new ThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "111.dat", title = "t" }));
                Assert.Equal(0, worker.postComment(request).responseCode);
                // The body is URL-encoded in Shift_JIS, so it is decoded with that encoding before
                // the fields are compared.
                var form2 = System.Web.HttpUtility.ParseQueryString(board.lastPost, Encoding.GetEncoding("shift_jis"));
                Assert.Equal(new[] { "111", "名無し", "sage", "こんにちは" }, new[] { form2["key"], form2["FROM"], form2["mail"], form2["MESSAGE"] });
            }
        }
        finally { main.Stop(); }
    }

    // A board session's view worker over the Board, with a main port that takes its thread messages.
    static NichViewWorker BoardView(Board board, TcpListener main, int mainPort, AutoThreadSelectMode mode)
    {
        // Two threads on the board, newest first, each line holding the dat name, then the title
        // with the post count in parentheses.
        board.subject = "300.dat<>実況 part3 (5)\n200.dat<>実況 part2 (999)\n";
        var info = new RealiveInfo { RealiveName = "b" };
        info.liveMedia.boardInfo = new Board2chInfo(board.url + "live/", Board2chType.NICH);
        info.liveMedia.thread = "実況";
        var history = new RealiveHistory { historyId = "b", realiveInfo = info, optionInfo = new OptionInfo() };
        history.optionInfo.option2chnet.autoThreadSelectMode = mode;
        // Drains the controller port in the background so the worker's messages are accepted. The
        // long timeout keeps it waiting, and any failure ends the loop.
        new Thread(() => { try { while (true) Ui.Take(main, 600000); } catch { } }) { IsBackground = true }.Start();
        // The worker gets its own transparent form on a new UI thread.
        return new NichViewWorker(history, Ui.Run(() => new TransForm()), new IniFileInfo { mainTcpPort = mainPort });
    }

    [Theory]
    [InlineData(ThreadSelectMode.next, "キャンセル")]
    [InlineData(ThreadSelectMode.next, "選択")]
    [InlineData(ThreadSelectMode.current, "選択")]
    public void ClosingThreadDialogEndsSelectionMode(ThreadSelectMode mode, string button)
    {
        int mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        using (var board = new Board())
        {
            try
            {
                var worker = BoardView(board, main, mainPort, AutoThreadSelectMode.NOT_AUTO_SELECT);
                // selectMode is set as it would be while the dialog is open; closing the dialog by
                // either button must clear it.
                worker.selectMode = true;
                var dlg = Ui.Run(() => new NextThreadDlg(null, worker.realiveInfo, worker, mode));
                dlg.Invoke(new Action(() =>
                {
                    // Selects the first entry, 300.dat, before the click.
                    dlg.Controls.Find("lstThreadList", true).OfType<ListBox>().Single().SelectedIndex = 0;
                    dlg.Controls.Find(button == "選択" ? "btnSelect" : "btnCancel", true).OfType<Button>().Single().PerformClick();
                }));
                Ui.Until(() => !worker.selectMode, "selection mode ended");
                // The dialog counts as closed whether it was disposed or only hidden.
                Assert.True(dlg.IsDisposed || !dlg.Visible);
                if (mode == ThreadSelectMode.current && button == "選択") Assert.Equal("300.dat", worker.currentThreadInfo.datFile);
            }
            finally { main.Stop(); }
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FinishedThreadPostsAllShownBeforeNextThread(bool lastNg)
    {
        int mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        using (var board = new Board())
        {
            try
            {
                var worker = BoardView(board, main, mainPort, AutoThreadSelectMode.NOT_AUTO_SELECT);
                worker.selectMode = true; // no dialog in this test
                // The worker sits on part2 with part3 already chosen as next, so finishing part2
                // should cause the switch.
                worker.threadInfo = new ThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "200.dat", title = "part2" });
                worker.selectNextThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "300.dat", title = "part3" });
                int shownAtSwitch = -1;
                // Records how many comments were shown at the moment of the switch.
                worker.onCurrentThreadSelect = t => shownAtSwitch = worker.commentList.Count;
                // This NG word matches only the last post, p1000, so one of the ten posts is
                // dropped.
                if (lastNg) worker.realiveHistory.ngList.Add(new NGInfo { ngType = NGInfoType.COMMENT, text = "p1000" });
                new Thread(worker.run) { IsBackground = true }.Start();
                Thread.Sleep(1000); // run() clears datOut as it starts
                // The thread's last ten posts, past nextListViewPos, arrive with datOut.
                worker.addComment(new ReceiveCommentMessage { datOut = true, articleList = Enumerable.Range(991, 10)
                    .Select(no => new ArticleInfo { no = no, date = DateTime.Now, mail = "", message = "p" + no }).ToList() });
                Ui.Until(() => shownAtSwitch >= 0, "switched to the next thread");
                Thread.Sleep(500);
                worker.TerminateFlg = true;
                // Every post that NG does not drop must be shown before the switch: 10, or 9 with
                // the NG entry.
                Assert.Equal(lastNg ? 9 : 10, shownAtSwitch);
                Assert.Equal("300.dat", worker.currentThreadInfo.datFile);
                Assert.Equal(lastNg ? 9 : 10, worker.commentList.Count);
            }
            finally { main.Stop(); }
        }
    }

    [Fact]
    public void ThreadChosenWhileNextThreadIsTakenOver()
    {
        int mainPort = Ui.FreePort();
        var main = Ui.Listen(mainPort);
        using (var board = new Board())
        {
            try
            {
                var worker = BoardView(board, main, mainPort, AutoThreadSelectMode.NOT_AUTO_SELECT);
                // part3 is set as the next thread before run starts.
                worker.selectNextThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "300.dat", title = "part3" });
                worker.onCurrentThreadSelect = t => { };
                var go = new ManualResetEvent(false);
                bool chosen = false;
                // The person picks a thread in the dialog (on the form thread) while run() takes over the next one.
                worker.transForm.BeginInvoke(new Action(() =>
                {
                    // Holds the form thread until run has had half a second to begin the
                    // hand-over.
                    go.WaitOne();
                    worker.selectThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "200.dat", title = "part2" });
                    chosen = true;
                }));
                new Thread(worker.run) { IsBackground = true }.Start();
                Thread.Sleep(500);
                go.Set();
                // The test passes when the choice completes instead of blocking; no result is
                // checked.
                Ui.Until(() => chosen, "the choice went through");
                worker.TerminateFlg = true;
            }
            finally { main.Stop(); }
        }
    }

    [Fact]
    public void FullBatchOfPostsSentOnce()
    {
        // The test listens on the engine port to catch what the data worker sends.
        int enginePort = Ui.FreePort();
        var engine = Ui.Listen(enginePort);
        string dir = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using (var board = new Board())
        {
            try
            {
                // One hundred dat lines, each with name, mail, date and ID, body and an empty
                // title, separated by <>.
                board.dat = string.Concat(Enumerable.Range(1, 100).Select(i => "n<><>2024/01/02 00:00:00 ID:x<> p" + i + " <>\n"));
                var worker = (NichDataWorker)Session(enginePort, dir).realiveDataWorker;
                worker.setThreadInfo(new ThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = "111.dat", title = "t" }));
                new Thread(worker.run) { IsBackground = true }.Start();
                // All hundred posts arrive in a single message.
                Assert.Equal(100, Assert.IsType<ReceiveCommentMessage>(Ui.Take(engine)).articleList.Count);
                // No second connection may arrive within 1.5 seconds.
                Assert.False(engine.AcceptTcpClientAsync().Wait(1500), "the posts were sent again");
                worker.TerminateFlg = true;
            }
            finally { engine.Stop(); }
        }
    }

    // A board that accepts every post, keeps the last body and serves the same dat for every thread.
    class Board : IDisposable
    {
        /// <summary>
        /// The free port is chosen when the board is built; the HttpListener prefix needs the
        /// trailing slash.
        /// </summary>
        public readonly string url = "http://127.0.0.1:" + Ui.FreePort() + "/";
        public string lastPost;
        public string subject = "";
        public string dat = "";
        readonly HttpListener listener = new HttpListener();
        public Board()
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves one request at a time. When Dispose closes the listener, GetContext throws
            // and the thread ends.
            new Thread(() => {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    // Keeps the raw URL-encoded body of the last POST.
                    if (c.Request.HttpMethod == "POST") lastPost = new StreamReader(c.Request.InputStream).ReadToEnd();
                    string path = c.Request.Url.AbsolutePath;
                    // subject.txt gets the thread list, any .dat gets the same dat text, and
                    // anything else gets the post reply page, all encoded in Shift_JIS.
                    byte[] body = Encoding.GetEncoding("shift_jis").GetBytes(path.EndsWith("subject.txt") ? subject
                        : path.EndsWith(".dat") ? dat : "<html><head><title>書きこみました。</title></head></html>");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// Builds a session entry with a board data worker. The history id and the name both come from
    /// the port, so port 5000 gives s5000.
    /// </summary>
    static RealiveProcessInfo Session(int port, string logDir)
    {
        var history = new RealiveHistory { historyId = "s" + port, realiveInfo = new RealiveInfo { RealiveName = "s" + port }, optionInfo = new OptionInfo() };
        history.optionInfo.realive.LiveCommentPath = logDir;
        var p = new RealiveProcessInfo(history) { tcpPort = port };
        p.realiveDataWorker = new NichDataWorker(p);
        return p;
    }

    // A controller logging into a new folder; OnLoad starts its session file: a windowless board
    // session locked on to /bin/true.
    internal static RealiveMainForm Controller(IniFileInfo ini, OptionInfo options)
    {
        // A new temp folder holds the session file and, through LiveCommentPath, the logs.
        string dir = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "session.xml");
        // The session file the form gets as its command-line argument.
        File.WriteAllText(file, "<RealiveInfo><RealiveName>boot</RealiveName><appInfo><appPath>/bin/true</appPath></appInfo>" +
            "<realiveRunMode>TCENGINE</realiveRunMode></RealiveInfo>");
        options.realive.LiveCommentPath = dir;
        // The form runs on its own UI thread, and its OnLoad reads the file.
        return Ui.Run(() => new RealiveMainForm(ini, options, new[] { file }));
    }

    [Fact]
    public void ControllerRoutesThreadChoiceAndPostBySessionPort()
    {
        var ini = new IniFileInfo { mainTcpPort = Ui.FreePort() };
        var options = new OptionInfo();
        using (var board = new Board())
        {
            var form = Controller(ini, options);
            string dir = options.realive.LiveCommentPath;
            int portA = Ui.FreePort(), portB = Ui.FreePort();
            RealiveProcessInfo a = Session(portA, dir), b = Session(portB, dir);
            // Added after the boot session, which stays first in the list.
            form.Invoke(new Action(() => form.processList.processList.AddRange(new[] { a, b })));
            Assert.Equal("boot", form.processList.processList[0].realiveHistory.realiveInfo.RealiveName);
            Func<string, ThreadInfo> thread = dat => new ThreadInfo(new ThreadListInfo { boardUrl = board.url + "live/", datFile = dat, title = dat });

            // The messages are sent in the opposite order to the list, so each one must be matched
            // to its worker by the port it names.
            new NichThreadInfoMessage { tcpPort = portB, threadInfo = thread("222.dat") }.sendTcp(ini.mainTcpPort);
            new NichThreadInfoMessage { tcpPort = portA, threadInfo = thread("111.dat") }.sendTcp(ini.mainTcpPort);
            var wa = (NichDataWorker)a.realiveDataWorker;
            var wb = (NichDataWorker)b.realiveDataWorker;
            Ui.Until(() => wa.currentThreadInfo != null && wb.currentThreadInfo != null, "both sessions got a thread");
            Assert.Equal("111.dat", wa.currentThreadInfo.datFile);
            Assert.Equal("222.dat", wb.currentThreadInfo.datFile);

            // Listens on session A's port to catch the reply the controller sends back.
            var answer = Ui.Listen(portA);
            try
            {
                // A post request addressed to A; the reply and key 111 show that it reached A's
                // worker and not B's.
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
