/*
 * Polls a bulletin-board thread in a background loop and forwards each pass's posts over TCP in
 * batches of up to 100, pausing 500 ms between batches. It also adapts the wait between passes to
 * how many posts each pass returned. run drives everything: while a thread is current it reads and
 * forwards posts, asks for a follow-up thread once the last post number reaches the configured
 * position, and drops the thread when it reports datOut. With no current thread, run adopts a
 * queued next thread or obtains one. The next thread comes from outside through setNextThreadInfo
 * or setThreadInfo, or from threadAutoSelect in TCENGINE mode. threadInfo, nextThread, logger and
 * the selection flags are shared with those callers, and write posts to the current thread under
 * the same lockObj.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Quarivex.lib.lib2ch;
using DalvoDex.overlay.core.log;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;

namespace DalvoDex.overlay.core
{
    /// <summary>
    /// nichの番組を管理するクラス
    /// </summary>
    public class NichDataWorker : RealiveDataWorker
    {
        //起動時に作成するフォーム用の文字列
        private const string form_title =
            "DalvoDex Overlay";
        //書き込み時令外しの数字
        private const int hoseiValue = 100;
        //更新頻度の最大値
        private const int maxHoseiValue = 500;
        //一息あたりの平均書き込み数
        private const float averageCount = 1.5F;
        //2chMateのような挙動をさせる場合のリクエスト間隔
        private const int request_interval_count = 10;
        //現在表示中のスレッド情報
        private ThreadInfo threadInfo;
        //取得した次スレッド情報
        private ThreadInfo nextThread;
        //更新頻度
        private int Interval;
        //取得した書き込みの総数
        private int totalCount;
        //リクエスト回数
        private int requestCount;

        /// <summary>
        /// 選択モードのフラグ
        /// </summary>
        public bool selectMode { get; set; }

        /// <summary>
        /// 取得時間インターバル
        /// </summary>
        public int requestIntervalCount { get; set; }

	    /// <summary>
	    /// 書き込みエラーメッセージ
	    /// </summary>
	    public string WriteErrorMessage { get; private set; }

	    /// <summary>
	    /// 現在のスレッド情報
	    /// </summary>
	    public ThreadInfo currentThreadInfo { get { return this.threadInfo; } }

#region コンストラクタ
        /// <summary>
        /// 2chの番組を管理するRealiveDataWorkerを生成する
        /// </summary>
        public NichDataWorker(RealiveProcessInfo realiveProcessInfo)
            : base(realiveProcessInfo)
        {
            // Both thread slots start empty, so run forwards nothing until setThreadInfo,
            // setNextThreadInfo or auto selection fills one.
            this.threadInfo = null;
            this.nextThread = null;
            // Interval is in milliseconds, as run sleeps it, and starts at the configured
            // TimeLineInterval of the board type. For a board type not listed here it stays 0, and
            // run's end-of-pass wait is skipped until setInterval changes it.
            switch (realiveProcessInfo.realiveHistory.realiveInfo.liveMedia.boardType)
            {
                case Board2chType.NICH:
                    this.Interval = realiveHistory.optionInfo.option2chnet.TimeLineInterval;
                    break;
                case Board2chType.OPEN2CH:
                    this.Interval = realiveHistory.optionInfo.optionOpen2ch.TimeLineInterval;
                    break;
                case Board2chType.N2CH:
                    this.Interval = realiveHistory.optionInfo.option2chsc.TimeLineInterval;
                    break;
            }
            // totalCount and requestCount feed the running average in setInterval; in this class
            // they only grow after this point.
            this.totalCount = 0;
            this.requestCount = 0;
            // selectMode false means no next-thread request is pending, so the first request in
            // run goes out at once.
            this.selectMode = false;
            this.requestIntervalCount = 0;
        }
#endregion

        /// <summary>
        /// 事前処理を実施する
        /// </summary>
        /// <returns></returns>
        public override bool before()
        {
            // Clears both slots so a new run begins with no thread; the logger and counters are
            // left as they are.
            this.threadInfo = null;
            this.nextThread = null;
            return true;
        }

        /// <summary>
        /// 選択用のＤＡＴ一覧を取得する
        /// </summary>
        /// <returns></returns>
        public List<ThreadListInfo> getSelectThreadList()
        {
            Board2chInfo boardInfo = this.realiveInfo.liveMedia.boardInfo;
            // A null or blank thread filter lists every thread on the board; otherwise the filter
            // is passed together with the useRegExp flag.
            if(this.realiveInfo.liveMedia.thread == null ||
                this.realiveInfo.liveMedia.thread.Trim().Length == 0 )
            {
                return boardInfo.getThreadList();
            }
            else
            {
                return boardInfo.getThreadList(this.realiveInfo.liveMedia.thread,
                    this.realiveInfo.liveMedia.useRegExp);
            }
        }

        /// <summary>
        /// スレッドにオートセレクトモードで選択する。
        /// </summary>
        /// <returns></returns>
        public ThreadInfo threadAutoSelect()
        {
            List<ThreadListInfo> threadList = null;
            // This local hides the nextThread field, so the method only returns its choice;
            // callers store it themselves, as run does in TCENGINE mode.
            ThreadInfo nextThread = null;
            try
            {
                threadList = this.realiveInfo.liveMedia.boardInfo.getThreadList(
                    this.realiveInfo.liveMedia.thread,
                    this.realiveInfo.liveMedia.useRegExp);
                // RealiveUtils picks from the filtered list using the history and the thread now
                // shown. Any exception from fetching or choosing is swallowed below and null is
                // returned, so callers treat null as try again on a later pass.
                nextThread = RealiveUtils.threadAutoSelect(
                    this.realiveHistory,
                    this.threadInfo,
                    threadList);
            }
            catch
            {
                //鯖による取得関連エラー対策、無視する。
            }
            return nextThread;
        }

        /// <summary>
        /// 処理対象のスレッドを設定を行う
        /// </summary>
        /// <param name="pThreadInfo"></param>
        public void setThreadInfo(ThreadInfo pThreadInfo)
        {
            // The swap of threadInfo and logger happens under lockObj, the same lock that write
            // and run's thread-exit and thread-adopt steps take.
            lock (this.lockObj)
            {
                // When a thread is already set, pThreadInfo must be non-null, because its datFile
                // is compared below.
                bool isNewThread = true;
                //既にスレッド情報が格納されているか
                if(this.threadInfo != null)
                {
                    //格納されているスレッドと同じスレッドかをチェック
                    if(pThreadInfo.datFile.Equals(this.threadInfo.datFile))
                    {
                        // Same dat file as the current thread: the existing ThreadInfo and its
                        // running logger are kept, and pThreadInfo is dropped.
                        isNewThread = false;
                    }
                    else
                    {
                        //違うスレッドなので、現在書き込み中のログを終了させる。
                        this.threadInfo.logger.end();
                        // The old logger is ended first so it does not keep running alongside the
                        // logger created below.
                        isNewThread = true;
                    }
                }
                if (isNewThread)
                {
                    this.threadInfo = pThreadInfo;
                    // Each thread gets its own logger, stored on both the worker and the
                    // ThreadInfo and started at once; the next switch or the end of run stops it.
                    this.logger = new NichRealiveLogger(
                        this.realiveHistory.optionInfo,
                        this.realiveHistory, this.threadInfo);
                    this.threadInfo.logger = this.logger;
                    this.logger.start();
                    //Amazon検索用ワード連携する。
                    try
                    {
                        // setAdsenseWorker takes lockObj again, which does not block because a C#
                        // lock is re-entrant for the thread holding it. Its failures are ignored
                        // so a keyword problem cannot undo the switch.
                        this.setAdsenseWorker();
                    }
                    catch { }
                }
                // Reached for a new or repeated thread alike; clearing selectMode and the counter
                // lets run send a fresh next-thread request as soon as one is needed.
                this.selectMode = false;
                this.requestIntervalCount = 0;
            }
        }

        /// <summary>
        /// 次のスレッド情報を設定する
        /// </summary>
        /// <param name="pThreadInfo"></param>
        public void setNextThreadInfo(ThreadInfo pThreadInfo)
        {
            lock (this.lockObj)
            {
                // Only queues the thread. run adopts it once the current thread has been dropped
                // after datOut, or on the next pass if no thread is current.
                this.nextThread = pThreadInfo;
                this.selectMode = false;
                this.requestIntervalCount = 0;
            }
        }

        public delegate void NichDelegate();

        /// <summary>
        /// メインスレッド
        /// </summary>
        public override void run()
        {
            //ログを起動する
            if (this.logger != null)
            {
                this.logger.start();
            }

            // Waits in one-second steps until startTime; TerminateFlg is not read during this
            // wait.
            while (this.startTime > DateTime.Now)
            {
                Thread.Sleep(1000);
            }

            while (!this.TerminateFlg)
            {
                try
                {
                    if (this.threadInfo != null)
                    {
                        // Locks the ThreadInfo object itself, not lockObj; setting threadInfo to
                        // null inside still releases the object that was locked.
                        lock (this.threadInfo)
                        {
                            List<ArticleInfo> pList = threadInfo.getArticleInfoList();
                            // Kept before the batching below takes the posts out of pList.
                            int articleCount = pList.Count;
                            // Counts every pass that had a thread, empty ones included, and is
                            // already incremented when setInterval reads it.
                            this.requestCount++;
                            if (pList.Count > 0)
                            {
                                //最終番号を格納する
                                ArticleInfo lastArticle = pList[pList.Count - 1];
                                // The pass count is Count / 100 + 1. For example, 250 posts give 3
                                // passes of 100, 100 and 50, and 99 posts give a single pass.
                                for (int i = pList.Count / NichDataWorker.hoseiValue + 1, j = 1; j <= i; j++)
                                {
                                    List<ArticleInfo> batch = null;
                                    //DATバッファ配列を作る
                                    if (pList.Count <= NichDataWorker.hoseiValue)
                                    {
                                        // The last batch takes the rest too, so an extra pass
                                        // (exactly 100 or 200 posts) finds pList empty.
                                        batch = pList;
                                        pList = new List<ArticleInfo>();
                                    }
                                    else
                                    {
                                        batch = new List<ArticleInfo>();
                                        // Moves posts from the front one at a time, so batches
                                        // keep the original post order.
                                        for (int k = 0; k < NichDataWorker.hoseiValue; k++)
                                        {
                                            batch.Add(pList[0]);
                                            pList.RemoveAt(0);
                                        }
                                    }

                                    // Only WINDOWS run mode sends batches over TCP; in other modes
                                    // the list is still split and the 500 ms pauses still happen.
                                    if ( this.realiveProcessInfo.realiveRunMode == RealiveRunMode.WINDOWS )
                                    {
                                        if (batch.Count > 0)
                                        {
                                            ReceiveCommentMessage message = new ReceiveCommentMessage();
                                            message.articleList = batch;
                                            // Each batch carries the thread's current datOut flag
                                            // and goes to the process's tcpPort.
                                            message.datOut = this.threadInfo.datOut;
                                            message.sendTcp(this.realiveProcessInfo.tcpPort);
                                        }
                                    }

                                    // Checked between batches so a stop does not wait out the
                                    // remaining pauses; posts not yet sent in this pass are then
                                    // dropped.
                                    if (this.TerminateFlg)
                                    {
                                        break;
                                    }
                                    // The pause also follows the last batch, so 250 posts cost
                                    // about 1.5 s of sleeping before the next-thread check.
                                    Thread.Sleep(NichDataWorker.maxHoseiValue);
                                }

                                //次スレ取得処理
                                if (lastArticle.no >= this.realiveHistory.optionInfo.option2ch(this.realiveHistory.realiveInfo.liveMedia.boardType).nextListViewPos)
                                {
                                    // A follow-up is sought only while none is queued and only
                                    // once the last post number reaches this board type's
                                    // nextListViewPos.
                                    if ( this.nextThread == null )
                                    {
                                        switch (this.realiveProcessInfo.realiveRunMode)
                                        {
                                            case RealiveRunMode.WINDOWS:
                                                // With WINDOWS auto selection, the first request
                                                // goes out at once and sets selectMode. While
                                                // selectMode stays set, another request goes out
                                                // only once requestIntervalCount is at least 10. A
                                                // sent request leaves the counter at 1, and
                                                // setThreadInfo and setNextThreadInfo clear both
                                                // values.
                                                if (this.realiveHistory.optionInfo.option2ch(this.realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode == AutoThreadSelectMode.WINDOWS)
                                                {
                                                    bool flgRequest = false;
                                                    if (this.selectMode)
                                                    {
                                                        if (this.requestIntervalCount >= request_interval_count)
                                                        {
                                                            flgRequest = true;
                                                            this.requestIntervalCount = 0;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        flgRequest = true;
                                                        this.requestIntervalCount = 0;
                                                    }

                                                    if (flgRequest)
                                                    {
                                                        this.selectMode = true;
                                                        this.requestIntervalCount++;
                                                        NichNextThreadRequestMessage message = new NichNextThreadRequestMessage();
                                                        message.sendTcp(this.realiveProcessInfo.tcpPort);
                                                    }
                                                }
                                                else
                                                {
                                                    // Other selection modes send a request on every pass
                                                    // past the threshold while no next thread is queued;
                                                    // selectMode does not gate it here.
                                                    this.selectMode = true;
                                                    NichNextThreadRequestMessage message = new NichNextThreadRequestMessage();
                                                    message.sendTcp(this.realiveProcessInfo.tcpPort);
                                                }
                                                break;
                                            case RealiveRunMode.TCENGINE:
                                                // TCENGINE chooses the next thread directly; a null
                                                // result leaves the slot empty, and the check
                                                // repeats on the next pass.
                                                this.nextThread = this.threadAutoSelect();
                                                break;
                                        }
                                    }
                                }
                            }

                            //負荷制御
                            this.setInterval(articleCount);

                            // Once the thread reports datOut, its logger is ended and the slot
                            // emptied; the next pass then takes nextThread or looks for one.
                            if (threadInfo.datOut)
                            {
                                //スレッドを抜ける
                                lock (this.lockObj)
                                {
                                    this.logger.end();
                                    threadInfo = null;
                                    logger = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        // No current thread: a queued next thread is adopted with the same logger
                        // setup as setThreadInfo, but without the same-dat check.
                        if (this.nextThread != null)
                        {
                            lock (this.lockObj)
                            {
                                // Ends any logger still held before a new one replaces it.
                                if(this.logger != null)
                                {
                                    this.logger.end();
                                    this.logger = null;
                                }
                                this.threadInfo = this.nextThread;
                                this.logger = new NichRealiveLogger(
                                    this.realiveHistory.optionInfo,
                                    this.realiveHistory, this.threadInfo);
                                this.threadInfo.logger = this.logger;
                                this.logger.start();
                                // Emptying the slot lets the next threshold crossing look for a
                                // new follow-up.
                                this.nextThread = null;

                                //Amazon検索用ワード連携する。
                                try
                                {
                                    this.setAdsenseWorker();
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            switch (this.realiveProcessInfo.realiveRunMode)
                            {
                                case RealiveRunMode.WINDOWS:
                                    if (this.realiveHistory.optionInfo.option2ch(this.realiveHistory.realiveInfo.liveMedia.boardType).autoThreadSelectMode == AutoThreadSelectMode.WINDOWS)
                                    {
                                        bool flgRequest = false;
                                        if (this.selectMode)
                                        {
                                            if (this.requestIntervalCount >= request_interval_count)
                                            {
                                                flgRequest = true;
                                                this.requestIntervalCount = 0;
                                            }
                                        }
                                        else
                                        {
                                            flgRequest = true;
                                            this.requestIntervalCount = 0;
                                        }

                                        if (flgRequest)
                                        {
                                            this.selectMode = true;
                                            this.requestIntervalCount++;
                                            NichNextThreadRequestMessage message = new NichNextThreadRequestMessage();
                                            message.sendTcp(this.realiveProcessInfo.tcpPort);
                                        }
                                    }
                                    else
                                    {
                                        // Unlike the in-thread branch, other selection modes here
                                        // send only one request until setThreadInfo or
                                        // setNextThreadInfo clears selectMode.
                                        if (!this.selectMode)
                                        {
                                            this.selectMode = true;
                                            NichNextThreadRequestMessage message = new NichNextThreadRequestMessage();
                                            message.sendTcp(this.realiveProcessInfo.tcpPort);
                                        }
                                    }
                                    break;
                                case RealiveRunMode.TCENGINE:
                                    // threadAutoSelect swallows errors and may return null; then
                                    // the next pass tries again.
                                    ThreadInfo selectedThread = this.threadAutoSelect();
                                    //新スレッド情報を設定する。
                                    if (selectedThread != null)
                                    {
                                        // setThreadInfo installs the thread with its logger and
                                        // resets selectMode and the counter.
                                        this.setThreadInfo(selectedThread);
                                    }
                                    break;
                            }
                        }
                    }
                    // A stop seen after the pass leaves the loop before the wait.
                    if (this.TerminateFlg)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                }

                // Waits Interval ms in slices of at most 100 ms, checking TerminateFlg before each
                // slice. For example, 250 gives sleeps of 100, 100 and 50: k += 99 plus the loop's
                // ++ advances k by 100 per full slice, and k = Interval ends the loop after the
                // short one. Zero or negative Interval skips the wait.
                for (int k = 0; k < this.Interval; k++)
                {
                    if (this.TerminateFlg)
                    {
                        break;
                    }
                    if (this.Interval - k < NichDataWorker.hoseiValue)
                    {
                        Thread.Sleep(this.Interval - k);
                        k = this.Interval;
                    }
                    else
                    {
                        Thread.Sleep(NichDataWorker.hoseiValue);
                        k += NichDataWorker.hoseiValue - 1;
                    }
                    // Processes pending Windows Forms messages for the calling thread between
                    // slices.
                    System.Windows.Forms.Application.DoEvents();
                }
            }

            // Ends the logger of any thread still current when the loop stops.
            if (this.logger != null)
            {
                //ログを停止する
                this.logger.end();
                this.logger = null;
            }

        }

		/// <summary>
		/// 取得時間間隔を調整しスレッドの負荷を下げる
		/// </summary>
		/// <param name="articleCount">記事数</param>
        private void setInterval(int articleCount)
        {
            Board2chType boardType = this.realiveHistory.realiveInfo.liveMedia.boardType;
            // The allowed band is TimeLineInterval plus or minus TimeLineRange; for example, 5000
            // and 3000 give 2000 to 8000 ms.
            int pMaxRange = this.realiveHistory.optionInfo.option2ch(boardType).TimeLineInterval +
                this.realiveHistory.optionInfo.option2ch(boardType).TimeLineRange; //最大時間
            int pMinRange = this.realiveHistory.optionInfo.option2ch(boardType).TimeLineInterval -
                this.realiveHistory.optionInfo.option2ch(boardType).TimeLineRange; //最小時間
            // A negative lower bound is replaced by 1000 rather than 0.
            if (pMinRange < 0)
            {
                pMinRange = 1000;
            }
            TimeSpan time = DateTime.Now - this.startTime;
            this.totalCount += articleCount;

            // Smoothed posts per pass: five virtual passes of 1.5 posts are mixed with the real
            // counts, so early values stay near 1.5. For example, totalCount 30 after 10 passes
            // gives (7.5 + 30) / 15 = 2.5.
            float aCount = (NichDataWorker.averageCount * 5 + this.totalCount) / ((float)5 + requestCount);

            float _workInterval = this.realiveHistory.optionInfo.option2ch(boardType).TimeLineInterval;

            //リクエストが2回以上なら平均値を算出する
            if (this.requestCount > 1)
            {
                // From the second pass on, the elapsed time since startTime over requestCount - 1
                // replaces the configured interval. It is wall-clock time, so fetching, batch
                // pauses and sleeps all count.
                _workInterval = (float)(time.TotalMilliseconds / (this.requestCount - 1));
            }

            // The step per post of difference is the gap between the current and measured
            // intervals divided by the average, clamped to 100..500 ms.
            float step = (Math.Abs(this.Interval - _workInterval) / aCount);
            if (step < 100.0F)
            {
                step = 100.0F;
            }
            else if (step > maxHoseiValue)
            {
                step = maxHoseiValue;
            }
            //取得数が平均以上かつ基準間隔以下なら、補正幅を半分にする
            if (articleCount > aCount && this.Interval <= this.realiveHistory.optionInfo.option2ch(boardType).TimeLineInterval)
            {
                // Posts above average while already at or below the base interval: halving the
                // step slows further shortening.
                step = step / 2;
            }
            else if (articleCount < aCount && this.Interval > this.realiveHistory.optionInfo.option2ch(boardType).TimeLineInterval)
            {
                // Posts below average while above the base interval: halving the step slows
                // further lengthening.
                step = step / 2;
            }
            // More posts than average shorten the wait, and fewer lengthen it. For example,
            // Interval 5000, measured 5600 and average 2.5 give step 240, halved to 120 for 5
            // posts, so Interval drops by (5 - 2.5) * 120 = 300 to 4700. The int cast truncates
            // toward zero.
            this.Interval -= (int)((articleCount - aCount) * step);
            //最大時間をオーバーしてないか?
            if (this.Interval > pMaxRange)
            {
                // Clamped to the band; empty passes still count, so a quiet thread moves toward
                // pMaxRange.
                this.Interval = pMaxRange;
            }
            //最小時間をオーバーしてないか?
            else if (this.Interval < pMinRange)
            {
                this.Interval = pMinRange;
            }
        }

        /// <summary>
        /// 書き込みを行う。
        /// </summary>
        /// <param name="title"></param>
        /// <param name="mail"></param>
        /// <param name="content"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public int write(string title, string mail, string content, long time)
        {
            int code = 0;
            // Cleared first, so codes other than -1 and 2 leave an empty message for postComment
            // to return.
            this.WriteErrorMessage = "";
            lock (this.lockObj)
            {
                // With no current thread this call throws, and postComment turns that into code
                // -1.
                code = this.threadInfo.write(title, mail, content, time);
                switch (code)
                {
                    // -1 uses the thread's own message when it has text and the fixed message
                    // otherwise; 2 copies the thread's message as is, which may be null.
                    case -1:
                        //スレッド書き込み時エラー
                        if (this.threadInfo.ErrorMessage != null &&
                            this.threadInfo.ErrorMessage.Trim().Length > 0)
                        {
                            this.WriteErrorMessage = this.threadInfo.ErrorMessage;
                            break;
                        }
                        else
                        {
                            this.WriteErrorMessage = "スレッド書き込み時にエラーが発生しました。";
                            break;
                        }
                    case 2:
                        //書き込み要検証
                        this.WriteErrorMessage = this.threadInfo.ErrorMessage;
                        break;
                }
            }
            return code;
        }

        /// <summary>
        /// コメント書き込みを行う。
        /// ※WINDOWS通信専用
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public override PostCommentResponseMessage postComment(PostCommentRequestMessage message)
        {
            PostCommentResponseMessage responseMessage = new PostCommentResponseMessage();
            try
            {
                // message.command is passed as the mail argument of write.
                responseMessage.responseCode = this.write(message.title, message.command, message.comment, message.time);
                responseMessage.message = this.WriteErrorMessage;
            }
            catch (Exception e)
            {
                // Any exception, including a missing thread, becomes code -1 with the fixed
                // message.
                responseMessage.responseCode = -1;
                responseMessage.message = "スレッド書き込み時にエラーが発生しました。";
            }
            return responseMessage;
        }

        /// <summary>
        /// Gathers search words from the realive name, category, board name and the current and
        /// queued thread titles, and hands them to adsenseWorker; it returns early when
        /// adsenseWorker is null.
        /// </summary>
        private void setAdsenseWorker()
        {
            if (this.adsenseWorker == null)
            {
                return;
            }

            List<string> keywordList = new List<string>();
            keywordList.Add(this.realiveHistory.realiveInfo.RealiveName);
            if (this.realiveHistory.category != null)
            {
                keywordList.Add(this.realiveHistory.category.categoryName);
            }
            keywordList.Add(this.realiveInfo.liveMedia.boardInfo.boardName);
            // Thread titles are read under lockObj; setThreadInfo and run call this while already
            // holding it, which the re-entrant lock allows.
            lock (this.lockObj)
            {
                if (this.threadInfo != null)
                {
                    keywordList.Add(this.threadInfo.threadTitle);
                }
                if (this.nextThread != null)
                {
                    keywordList.Add(this.nextThread.threadTitle);
                }
            }
            //何もワードが発見できなかった場合は２ちゃんねるで検索
            if (keywordList.Count == 0)
            {
                keywordList.Add("2ch");
                keywordList.Add("２ちゃんねる");
            }

            // Words are passed in the order they were added: name, category, board, current title,
            // then next title.
            this.adsenseWorker.amazonSearchWithOverlay(keywordList.ToArray());
        }

    }
}
