/*
 * Runs one overlay session driven by TCP messages between this engine and a controller. The
 * constructor only builds the controls and the ad worker; OnLoad starts a RealiveMessageWorker on
 * tcpPort, wires its callbacks to the handlers below, and then announces that port to the
 * controller on mainTcpPort. A RealiveStartMessage creates the TransForm and view worker, and
 * later messages, button clicks and thread choices either feed that worker or go back to
 * mainTcpPort tagged with tcpPort. viewWorker, transForm and realiveHistory stay null until the
 * start message, which is why most handlers return early before it. Closing the form tears
 * everything down and ends the process.
 */
namespace DalvoDex.overlay
{
    /// <summary>
    /// Values start at 1, so a default-initialized TransFormMode (0) matches neither member;
    /// btnPosition_Click flips between the two.
    /// </summary>
    public enum TransFormMode
    {
        RealiveMode = 1 ,
        PositionMode = 2
    }

    /// <summary>
    /// This form passes only next, when it opens the manual thread dialog.
    /// </summary>
    public enum ThreadSelectMode {
        first = 0 , current = 1 , next = 2
    }
}

namespace DalvoDex.overlay
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;
    using DalvoDex.overlay.core;
    using DalvoDex.overlay.data;
    using DalvoDex.overlay.lib.data;
    using DalvoDex.overlay.message;
    using DalvoDex.share.advertise;

    /// <summary>
    /// The engine's small control box: it listens on its own port, tells the controller on the
    /// main port that it is up, and runs one session's overlay from the messages it gets.
    /// </summary>
    public class TCEngineForm : Form
    {
        /// <summary>
        /// Own listening port; every message this form sends carries it in its tcpPort field.
        /// </summary>
        private int tcpPort;
        /// <summary>
        /// Controller's port; every send in this form goes there.
        /// </summary>
        private int mainTcpPort;
        private RealiveMessageWorker messageWorker;
        private RealiveHistory realiveHistory;
        private TransForm transForm;
        private RealiveViewWorker viewWorker;
        private Label lblStatus;
        private TextBox txtTitle;
        private TextBox txtCommand;
        private TextBox txtComment;
        private CheckBox chk184;
        /// <summary>
        /// Set only when the start fails, so OnFormClosing does not send a RealiveEndMessage after
        /// the error message already sent.
        /// </summary>
        private bool ended;
        private AdsenseWorker adsenseWorker;
        private TCAdsenseControl adsControl;

        /// <summary>
        /// Fixed pixel layout in a 308x212 client area, with the ad control below the comment row
        /// at y=152. adsenseWorker gets initOverlay and then init, and adsControl is given that
        /// worker before its own init runs.
        /// </summary>
        public TCEngineForm(int tcpPort, int mainTcpPort)
        {
            this.tcpPort = tcpPort;
            this.mainTcpPort = mainTcpPort;

            Text = "tcoverlay engine " + tcpPort;
            ClientSize = new Size(308, 212);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            lblStatus = new Label { Location = new Point(8, 8), Size = new Size(284, 20), Text = "開始待ち" };
            Button btnList = new Button { Location = new Point(8, 40), Size = new Size(136, 28), Text = "コメント一覧" };
            Button btnPosition = new Button { Location = new Point(152, 40), Size = new Size(140, 28), Text = "位置調整" };
            btnList.Click += btnList_Click;
            btnPosition.Click += btnPosition_Click;
            Controls.AddRange(new Control[] { lblStatus, btnList, btnPosition });

            Label lblTitle = new Label { Location = new Point(8, 79), Size = new Size(96, 16), Text = "名前" };
            txtTitle = new TextBox { Location = new Point(104, 76), Size = new Size(132, 20) };
            chk184 = new CheckBox { Location = new Point(244, 76), Size = new Size(48, 20), Text = "184" };
            Label lblCommand = new Label { Location = new Point(8, 103), Size = new Size(96, 16), Text = "メール/コマンド" };
            txtCommand = new TextBox { Location = new Point(104, 100), Size = new Size(188, 20) };
            txtComment = new TextBox { Location = new Point(8, 124), Size = new Size(212, 20) };
            Button btnPost = new Button { Location = new Point(224, 122), Size = new Size(68, 24), Text = "書き込み" };
            btnPost.Click += btnPost_Click;
            Controls.AddRange(new Control[] { lblTitle, txtTitle, chk184, lblCommand, txtCommand, txtComment, btnPost });

            adsenseWorker = new AdsenseWorker();
            adsenseWorker.initOverlay();
            adsenseWorker.init();
            adsControl = new TCAdsenseControl();
            adsControl.adsenseWorker = adsenseWorker;
            adsControl.Location = new Point(0, 152);
            Controls.Add(adsControl);
            adsControl.init();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // All callbacks are set before doStart, so a message arriving as soon as listening
            // begins already finds its handler.
            messageWorker = new RealiveMessageWorker(this, tcpPort);
            messageWorker.onRealiveStart = onRealiveStart;
            messageWorker.onReceiveComment = onReceiveComment;
            messageWorker.onOptionModify = onOptionModify;
            messageWorker.onRealiveModify = onRealiveModify;
            messageWorker.onNextThreadRequest = onNextThreadRequest;
            messageWorker.onPostCommentResponse = onPostCommentResponse;
            messageWorker.onRealiveEnd = onRealiveEnd;
            messageWorker.doStart();

            // Sent only after the listener is running, so anything the controller sends back to
            // tcpPort can be received.
            RealiveAppRequestMessage message = new RealiveAppRequestMessage();
            message.tcpPort = tcpPort;
            message.sendTcp(mainTcpPort);
        }

        private void onRealiveStart(RealiveStartMessage message)
        {
            realiveHistory = message.realiveHistory;
            RealiveInfo realiveInfo = realiveHistory.realiveInfo;
            realiveInfo.realiveHistory = realiveHistory;
            LockOnInfo lockOnInfo = new LockOnInfo();
            try
            {
                // GetProcessById throws ArgumentException when no process has that id; the lock-on
                // info then keeps the window handle but no process.
                lockOnInfo.LockOnProcess = Process.GetProcessById(message.appProcessId);
            }
            catch (ArgumentException)
            {
            }
            lockOnInfo.Handle = message.appMainWindowHandle;
            realiveInfo.appInfo.lockOnInfo = lockOnInfo;
            lblStatus.Text = realiveInfo.RealiveName;

            transForm = new TransForm();
            viewWorker = RealiveViewWorker.CreateWorker(realiveHistory, transForm, message.iniFileInfo);
            viewWorker.tcpPort = message.tcpPort;
            viewWorker.adsenseWorker = adsenseWorker;
            // The thread-change hooks are set before init and doStart run on the worker.
            NichViewWorker nichViewWorker = viewWorker as NichViewWorker;
            if (nichViewWorker != null)
            {
                // Both choices go to the controller; only the order type differs.
                nichViewWorker.onCurrentThreadSelect = threadInfo => sendThreadInfo(RealiveMessageEnum.CurrentThreadChange, threadInfo);
                nichViewWorker.onNextThreadSelect = threadInfo => sendThreadInfo(RealiveMessageEnum.NextThreadResponse, threadInfo);
            }
            viewWorker.init();
            // On failure the error message carries the session name, ended suppresses the end
            // message, and return keeps doStart from running after Close.
            if (!viewWorker.before())
            {
                RealiveErrorMessage errorMessage = new RealiveErrorMessage();
                errorMessage.tcpPort = tcpPort;
                errorMessage.message = realiveInfo.RealiveName;
                errorMessage.sendTcp(mainTcpPort);
                ended = true;
                Close();
                return;
            }
            viewWorker.doStart();
        }

        /// <summary>
        /// Tells the controller's data worker which thread the view worker took.
        /// </summary>
        private void sendThreadInfo(RealiveMessageEnum orderType, Quarivex.lib.lib2ch.ThreadInfo threadInfo)
        {
            NichThreadInfoMessage message = new NichThreadInfoMessage();
            message.orderType = orderType;
            message.tcpPort = tcpPort;
            message.threadInfo = threadInfo;
            message.sendTcp(mainTcpPort);
        }

        private void onReceiveComment(ReceiveCommentMessage message)
        {
            // Comments that arrive before the start message are dropped.
            if (viewWorker != null) viewWorker.addComment(message);
        }

        private void onOptionModify(OptionModifyMessage message)
        {
            if (viewWorker == null) return;
            // The history's copy and the worker's copy are both replaced, then the overlay is
            // repainted so the new options show at once.
            realiveHistory.optionInfo = message.optionInfo;
            viewWorker.optionInfo = message.optionInfo;
            transForm.Invalidate();
        }

        private void onRealiveModify(RealiveModifyMessage message)
        {
            if (viewWorker == null) return;
            // The posters this engine's penalty rule put out stay out under the new list.
            foreach (NGInfo ngInfo in realiveHistory.ngList.ToArray())
            {
                // Example: the old list has a penalty entry with text "abc" and the new list has
                // no penalty entry with that text, so it is appended; a new entry with that text
                // that is not a penalty entry does not count.
                if (ngInfo.isPenultyOut && !message.ngList.Exists(n => n.isPenultyOut && n.text == ngInfo.text))
                {
                    message.ngList.Add(ngInfo);
                }
            }
            // The incoming list, with those entries added, becomes the history's list before
            // NGReset runs on the worker.
            realiveHistory.ngList = message.ngList;
            viewWorker.NGReset();
        }

        private void onNextThreadRequest(NichNextThreadRequestMessage message)
        {
            NichViewWorker nichViewWorker = viewWorker as NichViewWorker;
            if (nichViewWorker == null) return;
            // In an automatic mode the view worker's own choice answers; the dialog is for the
            // manual mode.
            if (nichViewWorker.optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode
                != AutoThreadSelectMode.NOT_AUTO_SELECT)
            {
                // A null choice sends nothing back to the controller.
                Quarivex.lib.lib2ch.ThreadInfo threadInfo = nichViewWorker.threadAutoSelect();
                if (threadInfo != null) nichViewWorker.onNextThreadSelect(threadInfo);
                return;
            }
            // selectMode keeps a second dialog from opening while one is already requested; it is
            // set before Show.
            if (nichViewWorker.selectMode) return;
            nichViewWorker.selectMode = true;
            new NextThreadDlg(null, realiveHistory.realiveInfo, nichViewWorker, ThreadSelectMode.next).Show();
        }

        /// <summary>
        /// Asks the controller to post the comment through this session; the answer comes back to
        /// this engine's port.
        /// </summary>
        private void btnPost_Click(object sender, EventArgs e)
        {
            // Fields are sent exactly as typed, empty ones included, with no checks here.
            PostCommentRequestMessage message = new PostCommentRequestMessage();
            message.tcpPort = tcpPort;
            message.title = txtTitle.Text;
            message.command = txtCommand.Text;
            message.comment = txtComment.Text;
            message.check184 = chk184.Checked;
            message.sendTcp(mainTcpPort);
        }

        private void onPostCommentResponse(PostCommentResponseMessage message)
        {
            // Response code 0 shows a fixed success text; any other code shows the controller's
            // message.
            lblStatus.Text = message.responseCode == 0 ? "書き込みました。" : message.message;
        }

        private void onRealiveEnd(RealiveEndMessage message)
        {
            // ended is still false here, so closing also sends a RealiveEndMessage back to the
            // controller.
            Close();
        }

        private void btnList_Click(object sender, EventArgs e)
        {
            if (viewWorker == null) return;
            // The list box is built once and kept on the view worker; later clicks just Show the
            // stored one.
            if (viewWorker.commentListBox == null)
            {
                CommentListBox commentListBox = new CommentListBox(realiveHistory.optionInfo, realiveHistory);
                // An NG change made in the list sends the whole current ngList to the controller,
                // then resets the local view.
                commentListBox.onNGSet = ngInfo =>
                {
                    RealiveModifyMessage message = new RealiveModifyMessage();
                    message.tcpPort = tcpPort;
                    message.ngList = realiveHistory.ngList;
                    message.sendTcp(mainTcpPort);
                    viewWorker.NGReset();
                };
                viewWorker.commentListBox = commentListBox;
            }
            viewWorker.commentListBox.Show();
        }

        private void btnPosition_Click(object sender, EventArgs e)
        {
            if (transForm == null) return;
            // Each click toggles between the two modes; before a session starts the click does
            // nothing.
            transForm.mode = transForm.mode == TransFormMode.PositionMode ? TransFormMode.RealiveMode : TransFormMode.PositionMode;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Teardown order: view worker, ad control, ad worker, then the end message unless the
            // start failed.
            if (viewWorker != null) viewWorker.doEnd();
            adsControl.close();
            adsenseWorker.end();
            if (!ended)
            {
                RealiveEndMessage message = new RealiveEndMessage();
                message.tcpPort = tcpPort;
                try
                {
                    // A SocketException, such as when the controller can no longer be reached, is
                    // ignored so closing still completes.
                    message.sendTcp(mainTcpPort);
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
            base.OnFormClosing(e);
            // Ends the whole process with code 0 once the form has closed, so no listener or
            // worker thread keeps it running.
            Environment.Exit(0);
        }
    }
}
