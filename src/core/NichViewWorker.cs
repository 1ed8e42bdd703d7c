/*
 * Shows the comments of a board thread as an overlay. addComment, called from another thread,
 * queues incoming articles as NichComment objects, and run() on a background thread takes them
 * every 150 ms. Each one is checked against start time, the NG rules and the penalty list, and the
 * ones that pass go to the drawing list, the graph list and the comment list box. run() also
 * watches the newest article number so the next thread is ready before this one fills up. Threads
 * come either from threadAutoSelect or from NextThreadDlg, which is given this worker. threadInfo
 * and nextThread are shared by the worker thread and the form thread and are swapped under
 * lockObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

using System.Net.Sockets;
using System.Threading;
using DalvoDex.overlay.core.log;
using DalvoDex.overlay.message;

using System.Windows.Forms;

using DalvoDex.overlay;

using Quarivex.lib.lib2ch;

namespace DalvoDex.overlay.core
{
    /// <summary>
    /// Uses these members of RealiveViewWorker: lockObj, viewList, commentList, penaltyList,
    /// startTime and TerminateFlg. lockObj guards the two thread fields, and each queue is guarded
    /// by a lock on the list itself.
    /// </summary>
    public class NichViewWorker : RealiveViewWorker
    {
        private const string form_title = "DalvoDex Overlay";

        private const int hoseiValue = 100;
        private const int maxHoseiValue = 500;
        private const float averageCount = 1.5f;

        /// <summary>
        /// The thread whose comments are shown. It is null until one is chosen, and run() sets it
        /// back to null once a datOut message has been handled and the queue is empty.
        /// </summary>
        public ThreadInfo threadInfo;
        /// <summary>
        /// The thread lined up to follow threadInfo. Once threadInfo becomes null, run() moves it
        /// into threadInfo under lockObj and clears it.
        /// </summary>
        private ThreadInfo nextThread;

        /// <summary>
        /// Queue from addComment (producer) to run (consumer). Both sides lock on the list, and
        /// comments leave from index 0 in the order they arrived.
        /// </summary>
        private List<NichComment> articleCommentList;

        private int requestCount;

        public NichViewWorker(RealiveHistory realiveHistory, TransForm transForm, IniFileInfo iniFileInfo)
            : base(realiveHistory, transForm, iniFileInfo)
        {
            threadInfo = null;
            nextThread = null;
            
            articleCommentList = new List<NichComment>();
            
            requestCount = 0;

            // Callers assign these after construction. run() raises them through transForm.Invoke,
            // on the form thread, while before() and the two select methods call them on the
            // calling thread.
            onCurrentThreadSelect = null;
            onNextThreadSelect = null;
        }
        public delegate void NichDelegate();

        public delegate void NichThreadSelectDelegate(ThreadInfo threadInfo);

        public NichThreadSelectDelegate onCurrentThreadSelect;
        public NichThreadSelectDelegate onNextThreadSelect;
        
        /// <summary>
        /// run() sets this before it opens a non-modal NextThreadDlg, so later passes do not open
        /// another. Nothing in this class sets it back to false.
        /// </summary>
        public bool selectMode { get; set; }

        /// <summary>
        /// Copied from each message by addComment. When it is true and the queue has emptied, run()
        /// clears threadInfo.
        /// </summary>
        private bool datOut = false;

        /// <summary>
        /// スレッド書き込みエラーメッセージ取得
        /// </summary>
        public string WriteErrorMessage { get; private set; }

        public ThreadInfo currentThreadInfo
        {
            get
            {
                return threadInfo;
            }
        }

        /// <summary>
        /// 実況を行うスレッドの指定
        /// </summary>
        public List<ThreadListInfo> getSelectThreadList()
        {
            // A null or blank thread setting lists every thread on the board. Otherwise the
            // setting and useRegExp are passed on as the filter.
            Board2chInfo board2chInfo = realiveInfo.liveMedia.boardInfo;
            if (realiveInfo.liveMedia.thread == null || realiveInfo.liveMedia.thread.Trim().Length == 0)
            {
                // 実況するスレッドの指定がない場合
                return board2chInfo.getThreadList();
            }

            return board2chInfo.getThreadList(realiveInfo.liveMedia.thread, realiveInfo.liveMedia.useRegExp);
        }

        /// <summary>
        /// Makes the chosen list entry the current thread, reports it over TCP and raises
        /// onCurrentThreadSelect, all while holding lockObj.
        /// </summary>
        public void selectThreadInfo(ThreadListInfo threadListInfo)
        {
            lock (lockObj)
            {
                // Choosing the thread already shown (same datFile) does nothing: no message is
                // sent and no callback is raised. A first choice, or any other thread, replaces
                // threadInfo.
                bool reselect = true;
                if (threadInfo != null)
                {
                    if (threadListInfo.datFile.Equals(threadInfo.datFile))
                    {
                        reselect = false;
                    }
                    else
                    {
                        reselect = true;
                    }
                }

                if (reselect)
                {
                    threadInfo = new ThreadInfo(threadListInfo);

                    // Reports the new thread to the listener on mainTcpPort, together with this
                    // worker's own tcpPort.
                    NichThreadInfoMessage message = new NichThreadInfoMessage();
                    message.orderType = RealiveMessageEnum.NICH_THREAD_INFO;
                    message.tcpPort = tcpPort;
                    message.threadInfo = threadInfo;
                    message.sendTcp(iniFileInfo.mainTcpPort);

                    //onCurrentThreadSelect
                    if (onCurrentThreadSelect != null)
                    {
                        // Raised on the calling thread while lockObj is still held.
                        onCurrentThreadSelect(threadInfo);
                    }
                }
            }
        }

        public void selectNextThreadInfo(ThreadListInfo threadListInfo)
        {
            lock (lockObj)
            {
                // Unlike selectThreadInfo, there is no duplicate check: choosing the same datFile
                // again wraps it again and reports it again.
                nextThread = new ThreadInfo(threadListInfo);
                
                NichThreadInfoMessage message = new NichThreadInfoMessage();
                message.orderType = RealiveMessageEnum.NICH_NEXT_THREAD_SELECT_INFO;
                message.tcpPort = tcpPort;
                message.threadInfo = nextThread;
                message.sendTcp(iniFileInfo.mainTcpPort);

                //onNextThreadSelect
                if (onNextThreadSelect != null)
                {
                    onNextThreadSelect(nextThread);
                }
            }
        }

        public override bool before()
        {
            // In any auto mode, threadAutoSelect replaces whatever thread was set. A null result
            // falls through to the dialog below.
            if (optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode != AutoThreadSelectMode.NOT_AUTO_SELECT)
            {
                threadInfo = threadAutoSelect();
            }

            if (threadInfo == null)
            {
                //スレッドが指定されていなかったら
                NextThreadDlg nextThreadDlg 
                    = new NextThreadDlg(null, realiveInfo, this, ThreadSelectMode.first);
                nextThreadDlg.Text = "スレッド選択";
                if (nextThreadDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return true;
                }
                else
                {
                    MessageDlgUtil.ShowErrorMessage(transForm, "スレッドを選択しないと、実況を開始できません。", form_title);
                    return false;
                }
            }
            else
            {
                // Sends the same report and callback as selectThreadInfo, here for the
                // auto-selected thread.
                NichThreadInfoMessage message = new NichThreadInfoMessage();
                message.orderType = RealiveMessageEnum.NICH_THREAD_INFO;
                message.tcpPort = tcpPort;
                message.threadInfo = threadInfo;
                message.sendTcp(iniFileInfo.mainTcpPort);

                //onCurrentThreadSelect
                if (onCurrentThreadSelect != null)
                {
                    onCurrentThreadSelect(threadInfo);
                }

                return true;
            }

            
        }

        /// <summary>
        /// 実況情報の取得 (バックグラウンドスレッドで実行される)
        /// </summary>
        public override void run()
        {
            // Two phases: wait until startTime, then loop until TerminateFlg. Each pass either
            // shows queued comments for the current thread or, when there is none, finds one.
            NichComment nichComment;

            // The keyword search is tried once before the wait and, only if that first attempt
            // threw, once more after it. Failures are dropped both times.
            bool adsenseInit = false;

            // Cleared so that a flag left from an earlier run cannot drop the first thread on the
            // first pass.
            datOut = false;
            try
            {
                setAdsenseWorker();
                adsenseInit = true;
            }
            catch
            {
            }

            // Waits in one-second steps until startTime, ending early if TerminateFlg is set.
            while (startTime > DateTime.Now && !TerminateFlg)
            {
                Thread.Sleep(1000);
            }

            try
            {
                if (!adsenseInit)
                {
                    setAdsenseWorker();
                    adsenseInit = true;
                }
            }
            catch
            {
            }

            // Exceptions inside a pass are swallowed, and the loop goes on after the pause.
            while (!TerminateFlg)
            {
                try
                {
                    if (threadInfo != null)
                    {
                        requestCount++;

                        List<NichComment> nichList = new List<NichComment>();
                        List<RealiveComment> initList = new List<RealiveComment>();

                        // The loop condition is read again while items are removed from the front,
                        // so only about half of the queue is taken per pass (for example 4 queued
                        // gives 2 taken) and the rest waits for the next pass. Comments that
                        // arrive during the loop are appended at the end and keep their order.
                        // addComment fills the queue on another thread, so each access locks it.
                        for (int j = 0; j < articleCommentList.Count; j++)
                        {
                            try
                            {
                                lock (articleCommentList)
                                {
                                    nichComment = articleCommentList[0];
                                    articleCommentList.RemoveAt(0);
                                }
                                // Comments dated before startTime are dropped with no flag and no
                                // penalty check. Comments at startTime or later go on to the
                                // checks.
                                if (startTime <= nichComment.commentDate)
                                {
                                    // There are three outcomes. A comment that fails the NG word
                                    // check is flagged and still passed to the penalty check,
                                    // whose result is ignored. One that passes the NG check but is
                                    // caught by the penalty list is only flagged. Only a comment
                                    // that passes both is shown.
                                    if (!NGUtils.ngCheck2ch(realiveHistory, nichComment.articleInfo))
                                    {
                                        if (!penaltyList.checkCommentNGCheck(nichComment))
                                        {
                                            // The drawing thread takes from commentList under viewList's lock.
                                            lock (viewList)
                                            {
                                                commentList.Add(nichComment);
                                            }

                                            initList.Add(nichComment);

                                            // A shown comment goes to four lists: commentList for
                                            // drawing, initList for init on the form thread,
                                            // graphViewCommentList, and nichList for the list box
                                            // and the next-thread check.
                                            graphViewCommentList.Add(nichComment);

                                            nichList.Add(nichComment);
                                        }
                                        else
                                        {
                                            nichComment.NGFlag = true;
                                        }

                                    }
                                    else
                                    {
                                        nichComment.NGFlag = true;
                                        penaltyList.checkCommentNGCheck(nichComment);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            // A failure on one comment is swallowed. That comment was already
                            // taken off the queue, so it is not tried again. The stop flag is
                            // checked after each comment, so stopping does not wait for the queue
                            // to empty.
                            if (TerminateFlg)
                            {
                                break;
                            }
                        }

                        // Control.Invoke blocks until the form thread has run init on each new
                        // comment, so init is finished before the list box batches below.
                        transForm.Invoke(
                            (NichDelegate)(() =>
                            {
                                foreach (RealiveComment realiveComment in initList)
                                {
                                    if (!realiveComment.isInit)
                                    {
                                        try
                                        {
                                            realiveComment.init();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                initList = null;
                            }
                        )
                        );

                        // Called once per pass, whether or not any comment was shown.
                        penaltyList.limitReset();

                        if (nichList.Count > 0)
                        {
                            // Only the newest shown comment decides whether the thread is close to
                            // its end; a pass with no shown comments never looks for the next
                            // thread.
                            NichComment nc = nichList[nichList.Count - 1];

                            ArticleInfo articleInfo = nc.articleInfo;
                            // Example: with nextListViewPos 950, a newest shown article numbered
                            // 950 or more starts the search for the next thread; one numbered 949
                            // does not.
                            if (articleInfo.no >= optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).nextListViewPos)
                            {
                                // Skipped once nextThread is set, so the search or dialog runs at
                                // most once per thread, until run() promotes nextThread.
                                if (nextThread == null)
                                {
                                    // 次の実況スレッドが取得できていなかったら
                                    // 取得
                                    if (optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode
                                        == AutoThreadSelectMode.NOT_AUTO_SELECT)
                                    {
                                        // スレッド選択ダイアログ
                                        if (!selectMode)
                                        {
                                            // Set before Invoke so a later pass does not open a
                                            // second dialog while this one is up. Show returns at
                                            // once, so the dialog does not block the worker
                                            // thread.
                                            selectMode = true;
                                            transForm.Invoke((NichDelegate)(() =>
                                            {
                                                NextThreadDlg nextThreadDlg = new NextThreadDlg(null, realiveInfo, this, ThreadSelectMode.next);
                                                nextThreadDlg.Show();
                                            }));
                                        }
                                    }
                                    else
                                    {
                                        // threadAutoSelect skips the current datFile, so the
                                        // result differs from threadInfo. A null result is tried
                                        // again on later passes while the newest article is still
                                        // past the mark.
                                        nextThread = threadAutoSelect();

                                        //onNextThreadSelect
                                        if (nextThread != null)
                                        {
                                            if (onNextThreadSelect != null)
                                            {
                                                // Raised on the form thread. It reads nextThread
                                                // when it runs, and because Invoke waits, that is
                                                // straight away.
                                                transForm.Invoke((NichDelegate)(() =>
                                                {
                                                    onNextThreadSelect(nextThread);
                                                }));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // datOut is acted on once the queue is empty, so all the final comments
                        // of a finished thread are handled before threadInfo is cleared, even
                        // when the last ones were NG or filtered out or the message had none.
                        // addComment sets datOut and queues its comments under the same lock.
                        lock (articleCommentList)
                        {
                            // Example: addComment delivers the last 3 articles with datOut set.
                            // About half of the queue leaves per pass, and threadInfo is cleared
                            // only on the pass that finds the queue empty. The pass after that
                            // takes the else branch and switches to nextThread.
                            if (datOut && articleCommentList.Count == 0)
                            {
                                lock (lockObj)
                                {
                                    threadInfo = null;
                                    datOut = false;
                                }
                            }
                        }

                        if (commentListBox != null)
                        {
                            // The list box is fed five comments per Invoke so that each
                            // form-thread call stays short. Example: 12 comments give 12/5+1 = 3
                            // calls (indexes 0-4, 5-9, 10-11); 10 comments also give 3 calls, and
                            // the last one covers no index. The lambda sees the current j because
                            // Invoke waits for it to finish.
                            for (int j = 0; j < nichList.Count / 5 + 1; j++)
                            {
                                transForm.Invoke((NichDelegate)(() =>
                                {
                                    for (int i = j * 5; i < (j * 5) + 5 && i < nichList.Count; i++)
                                    {
                                        NichComment batchComment = nichList[i];

                                        // While the box is paused or hidden, comments go to its
                                        // stack; at CommentListboxLimit the stack entry at index 0
                                        // is dropped first. Otherwise, at the limit the entry at
                                        // commentCount-1 is removed, and then the comment is
                                        // added.
                                        if (commentListBox.IsCommentPause || !commentListBox.Visible)
                                        {
                                            if (commentListBox.commentStack.Count >= optionInfo.realive.CommentListboxLimit)
                                            {
                                                commentListBox.removeStack(0);
                                            }
                                            commentListBox.addStack(batchComment);
                                        }
                                        else
                                        {
                                            if (commentListBox.commentCount >= optionInfo.realive.CommentListboxLimit)
                                            {
                                                commentListBox.remove(commentListBox.commentCount - 1);
                                            }
                                            commentListBox.add(batchComment);
                                        }
                                    }
                                }));

                                if (TerminateFlg)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no current thread, a lined-up next thread is promoted first. Only
                        // when there is none does the worker select again, automatically or
                        // through the dialog.
                        if (nextThread != null)
                        {
                            lock (lockObj)
                            {
                                threadInfo = nextThread;
                                nextThread = null;
                            }

                            // Invoked outside lockObj: the form thread takes lockObj when a
                            // thread is chosen in the dialog.
                            //onCurrentThreadSelect
                            if (onCurrentThreadSelect != null)
                            {
                                transForm.Invoke((NichDelegate)(() =>
                                {
                                    onCurrentThreadSelect(threadInfo);
                                }));
                            }
                        }
                        else
                        {
                            if (optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode
                                        != AutoThreadSelectMode.NOT_AUTO_SELECT)
                            {
                                // If auto selection finds nothing, threadInfo stays null and
                                // selection is tried again on every pass.
                                threadInfo = threadAutoSelect();

                                //onCurrentThreadSelect
                                if (threadInfo != null)
                                {
                                    if (onCurrentThreadSelect != null)
                                    {
                                        transForm.Invoke((NichDelegate)(() =>
                                        {
                                            onCurrentThreadSelect(threadInfo);
                                        }));
                                    }
                                }
                            }
                            else if (optionInfo.option2ch(realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode
                                == AutoThreadSelectMode.NOT_AUTO_SELECT)
                            {
                                // In manual mode, a single non-modal dialog opens in current mode,
                                // guarded by selectMode as above.
                                if (!selectMode)
                                {
                                    selectMode = true;
                                    transForm.Invoke((NichDelegate)(() =>
                                    {
                                        NextThreadDlg nextThreadDlg = new NextThreadDlg(null, realiveInfo, this, ThreadSelectMode.current);
                                        nextThreadDlg.Show();
                                    }));
                                }
                            }
                        }
                    }

                    if (TerminateFlg)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                }

                // Every pass, including one that threw, is followed by a 150 ms pause.
                System.Threading.Thread.Sleep(150);
            }
        }

        /// <summary>
        /// スレッドの情報を返します。
        /// </summary>
        /// <returns></returns>
        public ThreadInfo threadAutoSelect()
        {
            // Returns a new ThreadInfo for the best matching thread. It returns null when the list
            // is empty, when no thread qualifies, or when anything throws.
            try
            {
                List<ThreadListInfo> threadList
                    = realiveInfo.liveMedia.boardInfo.getThreadList(realiveInfo.liveMedia.thread
                    , realiveInfo.liveMedia.useRegExp);

                if (threadList.Count == 0)
                {
                    return null;
                }

                ThreadListInfo selectThread = null;
                foreach (ThreadListInfo info in threadList)
                {
                    // Threads at ThreadInfo.maxArticle or more are skipped except on Nicovip. The
                    // current thread is skipped by datFile, so while a thread is running the
                    // choice always names a different one.
                    if (realiveHistory.realiveInfo.liveMedia.boardType != Board2chType.Nicovip
                        && info.count >= ThreadInfo.maxArticle)
                    {
                        continue;
                    }

                    if (threadInfo != null)
                    {
                        if (threadInfo.datFile.Equals(info.datFile))
                        {
                            continue;
                        }
                    }

                    // The first eligible thread is the starting pick, and later ones replace it by
                    // mode. NEW_CREATE_SELECT keeps the latest createDate and MIDDLE_CREATE_SELECT
                    // the earliest; MAX_RES_SELECT keeps the highest count and MIN_RES_SELECT the
                    // lowest. Ties keep the earlier entry, and any other mode keeps the first
                    // eligible thread. Example: counts 120, 40 and 40 under MIN_RES_SELECT pick
                    // the second thread.
                    if (selectThread == null)
                    {
                        selectThread = info;
                    }
                    else
                    {
                        switch (optionInfo.option2ch(realiveInfo.liveMedia.boardInfo.boardType).autoThreadSelectMode)
                        {
                            case AutoThreadSelectMode.NEW_CREATE_SELECT:
                                if (selectThread.createDate < info.createDate)
                                {
                                    selectThread = info;
                                }

                                break;
                            case AutoThreadSelectMode.MIDDLE_CREATE_SELECT:
                                if (selectThread.createDate > info.createDate)
                                {
                                    selectThread = info;
                                }
                                break;
                            case AutoThreadSelectMode.MAX_RES_SELECT:
                                if (selectThread.count < info.count)
                                {
                                    selectThread = info;
                                }
                                break;
                            case AutoThreadSelectMode.MIN_RES_SELECT:
                                if (selectThread.count > info.count)
                                {
                                    selectThread = info;
                                }
                                break;
                        }
                    }
                }

                if (selectThread == null)
                {
                    return null;
                }

                return new ThreadInfo(selectThread);
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// RealiveCommentに対する、Liveの時間を取得
        /// </summary>
        /// <param name="realiveComment"></param>
        /// <returns></returns>
        public override DateTime getLiveDate(RealiveComment realiveComment)
        {
            // Maps a comment's timestamp to the time it is shown, relative to viewTime. A comment
            // at or after viewTime is returned unchanged, before any correction is applied.
            DateTime liveDate = realiveComment.commentDate;
            // The cast expects only NichComment objects to reach this worker; any other type
            // throws InvalidCastException.
            NichComment nichComment = (NichComment)realiveComment;

            if (realiveComment.commentDate >= viewTime)
            {
                return liveDate;
            }

            if (realiveHistory.realiveInfo.liveMedia.boardType == Board2chType.Nicovip)
            {
                //ニコ動VIP板は補正あり
                long newTime = liveDate.Ticks
                + nichComment.viewRevisionTime;
                
                liveDate = new DateTime(newTime);
            }

            // Tickをかけすぎると、低速になったとき、小さな実況が出てしまうので
            // 一定時間以上に経過しての、補正を行うことで予防する
            liveDate = liveDate.AddMilliseconds(
                optionInfo.option2ch(realiveInfo.liveMedia.boardInfo.boardType).TimeLineInterval / 2);

            // Only gaps of 8 s or more are rescaled, to gap*8/60 before viewTime. Example: a
            // TimeLineInterval of 1000 first adds 500 ms. A remaining gap of 60 s then becomes 8
            // s, so liveDate = viewTime - 8 s, and a 30 s gap becomes 4 s. Gaps under 8 s keep the
            // shifted date.
            TimeSpan timeSpan = viewTime - liveDate;
            if ((timeSpan.TotalMilliseconds / 1000) < 8)
            {
                
            }
            else
            {
                double time = (timeSpan.TotalMilliseconds * 8 / 60) * -1;
                liveDate = viewTime.AddMilliseconds(time);
            }

            return liveDate;
        }

        /// <summary>
        /// レスの書き込み
        /// </summary>
        /// <param name="title"></param>
        /// <param name="mail"></param>
        /// <param name="content"></param>
        public int write(string title, string mail, string content, long time)
        {
            //待機する必要があるので、ここまで来る前に待機する

            int rc = 0;
            // Cleared before each attempt, so any return code other than -1 or 2 leaves it empty.
            // threadInfo must be set: when it is null, the call throws NullReferenceException
            // while lockObj is held.
            WriteErrorMessage = "";
            lock (lockObj)
            {
                rc = threadInfo.write(title, mail, content, time);
                switch (rc)
                {
                    // For -1, the thread's own message is used when it has non-blank text,
                    // otherwise a fixed text. For 2, ErrorMessage is copied as it is, even when it
                    // is null or blank. The return code goes back to the caller unchanged.
                    case -1:
                        if (threadInfo.ErrorMessage != null
                            && threadInfo.ErrorMessage.Trim().Length > 0)
                        {
                            WriteErrorMessage = threadInfo.ErrorMessage;
                        }
                        else
                        {
                            WriteErrorMessage = "スレッド書き込み時にエラーが発生しました。";
                        }

                        break;
                    case 2:
                         WriteErrorMessage = threadInfo.ErrorMessage;
                        break;
                }
            }

            return rc;
        }

        private void setAdsenseWorker()
        {
            // Without an adsenseWorker nothing is searched, and run() treats this as a successful
            // setup.
            if (adsenseWorker == null)
            {
                return;
            }

            
                List<string> keywordList = new List<string>();
                keywordList.Add(realiveHistory.realiveInfo.RealiveName);
                if (realiveHistory.category != null)
                {
                    keywordList.Add(realiveHistory.category.categoryName);
                }
                keywordList.Add(realiveInfo.liveMedia.boardInfo.boardName);

                // The thread titles are read under lockObj because run() and the select methods
                // replace those fields from other threads.
                lock (lockObj)
                {
                    if (threadInfo != null)
                    {
                        keywordList.Add(threadInfo.threadTitle);
                    }
                    if (nextThread != null)
                    {
                        keywordList.Add(nextThread.threadTitle);
                    }
                }

                if (keywordList.Count == 0)
                {
                    keywordList.Add("2ch");
                    keywordList.Add("２ちゃんねる");
                }
                adsenseWorker.amazonSearchWithOverlay(keywordList.ToArray());
        }

        /// <summary>
        /// 過去全ログに対し、NGかを再度行います。
        /// </summary>
        public override void NGReset()
        {
            // The drawing thread changes viewList under its lock.
            lock (viewList)
            {
                // Only the NG word check is rerun on the shown comments; penalty checks are not
                // repeated, so a comment flagged only by the penalty list loses its flag here.
                // Every entry must be a NichComment for the cast to hold.
                foreach (RealiveComment rc in viewList)
                {
                    rc.NGFlag = false;
                    NichComment ndc = (NichComment)rc;
                    ArticleInfo ai = ndc.articleInfo;
                    if (NGUtils.ngCheck2ch(realiveHistory, ai))
                    {
                        rc.NGFlag = true;
                    }
                    else
                    {
                        rc.NGFlag = false;
                    }
                }
            }
        }

        public override void addComment(ReceiveCommentMessage message)
        {
            // On Nicovip only, diffTime is Now minus the date of the message's last article, and
            // every comment in the message gets that same value as viewRevisionTime. Other boards
            // leave it at 0. Example: a last article 1.5 s old gives 15,000,000 ticks to each
            // comment.
            long diffTime = 0;

            // Each message overwrites datOut, so a later message without the flag can clear one
            // that run() has not yet acted on. run() reads the queue on its own thread, so datOut
            // and the message's comments are set under the queue's lock together.
            lock (articleCommentList)
            {
                datOut = message.datOut;

                // A null or empty articleList still updates datOut, so an end-of-thread message
                // that carries no articles still reaches run().
                if (message.articleList != null)
                {
                    if (message.articleList.Count > 0)
                    {
                        if (realiveHistory.realiveInfo.liveMedia.boardType == Board2chType.Nicovip)
                        {
                            ArticleInfo lastArticle = message.articleList[message.articleList.Count - 1];

                            diffTime = DateTime.Now.Ticks - lastArticle.date.Ticks;
                        }

                        foreach (ArticleInfo articleInfo in message.articleList)
                        {
                            NichComment nichComment =
                                new NichComment(articleInfo, optionInfo, transForm);
                            nichComment.viewRevisionTime = diffTime;

                            articleCommentList.Add(nichComment);
                        }
                    }
                }
            }
        }
    }
}
