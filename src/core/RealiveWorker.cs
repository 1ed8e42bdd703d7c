/*
 * Runs the comment overlay for one session, which doStart begins and doEnd stops. doStart fixes
 * the start time, starts an app watcher and two threads: one runs the subclass's run() and the
 * other runs view(). On each tick, view() advances viewTime by elapsed wall-clock time and calls
 * CommentPosition under lockObj. CommentPosition moves due comments from commentList into
 * viewList, places them by mode, slides scroll comments left, drops expired ones and invalidates
 * the form so LabelPaint redraws. Resize handlers rebuild backPosList and re-register shown
 * comments. init() must create backPosList before the first tick, because CommentPosition uses it
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Quarivex.lib.log;
using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;
using System.Windows.Forms;
using System.Drawing;
using DalvoDex.overlay.core.log;
using DalvoDex.share.advertise;

/***
 * リアライヴコメント表示画面の基底クラス.
 */
namespace DalvoDex.overlay.core {
    /// <summary>
    /// Base for the overlay session: run() fills commentList on the worker thread, view() moves
    /// comments from commentList into viewList on the comment thread, and LabelPaint draws
    /// viewList. Both lists are plain Lists, so view(), LabelPaint and the resize handlers use
    /// them under lockObj.
    /// </summary>
    public abstract class RealiveWorker {
        
        //module変数
        /**
         * リアライヴ情報.
         */
        public RealiveInfo realiveInfo;

        /**
        * リアライヴ履歴情報.
        */
        public RealiveHistory realiveHistory;

        /**
        * 表示画面のFormオブジェクト.
        */
        public TransForm transForm;

        /**
        * 表示オプションの情報.
        */
        public OptionInfo optionInfo;

        /**
         * 表示コメントリスト
         */
        public List<RealiveComment> viewList;

        /**
         * ソース上に記載したコメントリスト.
         */
        public List<RealiveComment> commentList;

        /**
         * グラフビュー用のコメントリスト
         */
        public List<RealiveComment> graphViewCommentList;
        
        //サブルーチン用変数

        /**
         * リアライヴの開始時間.
         */
        public DateTime startTime;

        /**
         * コメントの表示時間.
         */
        protected DateTime viewTime;

        /**
         * 前回の時間
         */
        protected DateTime beforeTime;

        /**
         * 上段表示開始時間
         */
        protected DateTime upStartTime;

        /**
         * 下段表示開始時間
         */
        protected DateTime downStartTime;

        /**
         * 上段の表示の高さ.
         */
        protected int upPos;

        /**
         * 下段の表示の高さ.
         */
        protected int bottomPos;

        //コメント移動速度保存領域
        /**
         * コメントの進行位置の記録.
         */
        protected double dInterval;

        /**
         *  コメント表示進行管理リスト
         */
        protected CommentBackPositionList backPosList;
        
        //定数
        /**
        * リアライヴの繰り返し時間.
        */
        protected const int viewtimer_interval = 125;

        /**
        * リアライヴの繰り返し時間.(シャドー付き)
        */
        protected const int viewtimer_interval_shadow = 150;

        /**
         * 表示の基準幅
         */
        protected const int standard_width = 640;

        /**
        * スクロールコメントの範囲外判定の閾値
        */
        protected const double min_range = -0.5;

        /**
         * スクロールコメントの範囲外判定の閾値
         */
        protected const double max_range = 1.0;

        /// <summary>
        /// スクロールコメントの調整時間
        /// </summary>
        protected const int scroll_viewtime = 8;

        protected const int realive_correcttime = 60;


        //Thread処理用オブジェクト
        protected Object lockObj;

        /**
         * デリゲート処理を有効化する
         */
        public bool bDelegate;

        /**
         * デリゲートオブジェクト
         */
        public GraphViewSetDataEvent onGraphViewSetData;

        /**
        * アプリ監視オブジェクト
        */
        internal AppWatcher appWatcher;

        /**
         * 退場リスト
         */
        public PenaltyOutList penaltyList;


        /**
         * データ取得用スレッド
         */
        public Thread workerThread;

        /**
         * コメント表示用スレッド
         */
        public Thread commentThread;

        /**
         * データ取得処理
         */
        public abstract void run();

        /**
         * リアライヴ開始前処理
         */
        public abstract bool before();

        /**
         * NG設定のリセット
         */
        public abstract void NGReset();

        /**
         * 終了フラグ
         */
        public bool TerminateFlg {
            get;
            set;
        }


        /**
         * 動作Logオブジェクト
         */
        internal Logger logger { 
            get;
            set;
        }

        /// <summary>
        /// Must be assigned before btnPause_Click runs, because that handler uses it without a null
        /// check.
        /// </summary>
        public CommentListBox commentListBox {
            get;
            set;
        }

        /**
        * GoogleAdsenseオブジェクト
        */
        public AdsenseWorker adsenseWorker {
            // May stay null; the subclass's setAdsenseWorker returns early in that case.
            get;
            set;
        }


        /**
         * デリゲート
         */
        public delegate void GraphViewSetDataEvent(List<RealiveComment> comList);

        /**
         * コンストラクタ．
         */
        public RealiveWorker(RealiveHistory realiveHistory, TransForm transForm) {
            // Options and session info are taken from the history object, so later changes to
            // those objects are seen through these references.
            this.realiveHistory = realiveHistory;
            this.realiveInfo = realiveHistory.realiveInfo;
            this.transForm = transForm;
            this.optionInfo = realiveHistory.optionInfo;
            
            viewList = new List<RealiveComment>();
            commentList = new List<RealiveComment>();
            graphViewCommentList = new List<RealiveComment>();
            // Registers this worker with the form. backPosList stays null until init() or a resize
            // handler builds it.
            transForm.worker = this;
            this.TerminateFlg = false;
            backPosList = null;
            dInterval = 0;
            upPos = 0;
            bottomPos = 0;
            lockObj = new Object();
            bDelegate = false;
            appWatcher = null;
            onGraphViewSetData = null;
            penaltyList = new DalvoDex.overlay.data.PenaltyOutList(realiveHistory);

        }

        /**
         * リアライヴ開始
         */
        public void init() {
            
            this.transForm.Show();

            DalvoDex.overlay.utils.TransUtils.setFormPosition(this.transForm, realiveInfo.appInfo);
            this.transForm.TopMost = true;
            // The row-tracking list is built after the form is shown and positioned, so its width
            // and bottom come from the placed window.
            this.transForm.BringToFront();

            //コメント位置初期化
            this.backPosList = new CommentBackPositionList(this.transForm.Width,0, this.transForm.Height);
            
        }
        public  virtual void doStart() {

            // 初期化
            transForm.Invalidate();
            // The flag is cleared here, so a worker stopped by doEnd can be started again.
            this.TerminateFlg = false;

            //日にちが指定されている場合は指定日時、それ以外はシステム日付を開始時間とする。
            if (this.realiveInfo.scheduleInfo.once.liveDateFlag) {
                // A scheduled date may lie in the future; view() and run() then wait until it
                // passes before doing any work.
                startTime = this.realiveInfo.scheduleInfo.once.liveDate;
            } else {
                startTime = DateTime.Now;
            }

            this.realiveHistory.startDate = startTime;
            this.realiveHistory.isRealive = true;

            // viewTime starts at startTime and then advances only by measured elapsed time in
            // view(). Every comment's age is measured against this running clock.
            viewTime = startTime;

            // アプリ監視スレッド開始
            appWatcher = AppWatcher.createInstance(this);
            // The watcher is stored in a field so that doEnd can stop it; doEnd checks for null in
            // case doStart never ran.
            appWatcher.start();

            //スレッド開始
            workerThread = new Thread(new ThreadStart(run));
            // Both threads are started last, after startTime, viewTime and the watcher are ready,
            // because both threads read startTime at once.
            workerThread.Start();

            commentThread = new Thread(new ThreadStart(view));
            commentThread.Start();
        }

        /**
         * リアライヴ終了
         */
        public virtual void doEnd(){
            // Both thread loops poll this flag, so setting it is what makes them return.
            this.TerminateFlg = true;

            bool bWorkerThreadEnded = false;
            bool bCommentThreadEnded = false;

            // The flags mean "has finished"; the loop runs until both are true.
            // Application.DoEvents keeps the UI thread pumping messages so that a thread
            // blocked on the UI can still finish.
            while (!(bWorkerThreadEnded && bCommentThreadEnded)) {

                // DataWorkerスレッドが終了したかどうか
                if (! bWorkerThreadEnded) {
                    if (workerThread != null) {
                        // DataWorkerスレッドがリアル稼動している場合
                        try {
                            if (!workerThread.IsAlive) {
                                bWorkerThreadEnded = true;
                            }
                        } catch {
                            
                        }
                    } else {
                        bWorkerThreadEnded = true;
                    }
                }

                // 表示処理スレッドが終了したかどうか
                if (! bCommentThreadEnded) {
                    if (commentThread != null) {
                        // 表示処理スレッドがリアル稼動している場合
                        try {
                            if (!commentThread.IsAlive) {
                                bCommentThreadEnded = true;
                            }
                        } catch {
                        }
                    } else {
                        bCommentThreadEnded = true;
                    }
                }
                Application.DoEvents();
            }

            // The end time is recorded only after both threads have stopped, so no comment is
            // processed after it.
            this.realiveHistory.endDate = DateTime.Now;
            this.realiveHistory.isRealive = false;

            if (RealiveCommentBase.graphicsObj != null) {
                // graphicsObj is static and shared by all comments. It is disposed and nulled so
                // that a later session cannot use a disposed object.
                RealiveCommentBase.graphicsObj.Dispose();
                RealiveCommentBase.graphicsObj = null;
            }

            
            // アプリ監視終了 (開始されずに終了した場合は監視オブジェクトがない)
            if (appWatcher != null) {
                appWatcher.end();
            }
        }

        /**
         * コメント表示スレッド処理
         */
        public void view() {
            // Waits for the scheduled start, then ticks every 125 ms, or 150 ms when shadows are
            // on. The tick length must match the .125/.15 step used in CommentPosition. An end
            // asked for before the start stops the wait.
            while (startTime > DateTime.Now && !TerminateFlg) {
                Thread.Sleep(viewtimer_interval);
            }
            // beforeTime is reset after the wait, so the waiting period is not added to viewTime.
            beforeTime = DateTime.Now;
            while (!TerminateFlg) {
                try {
                    // The real gap between ticks is added, not the nominal interval. For example,
                    // if one tick takes 140 ms, viewTime advances by 140 ms.
                    viewTime += DateTime.Now - beforeTime;
                    beforeTime = DateTime.Now;

                    // The lock covers the whole pass, so LabelPaint and the resize handlers never
                    // see viewList or backPosList half updated.
                    lock (lockObj) {
                        this.CommentPosition();
                    }
                    // The thread returns without sleeping once termination is requested, which
                    // shortens doEnd's wait.
                    if (TerminateFlg) return;
                } catch (Exception) {
                }
                // Any exception in a tick is swallowed above, so one failed tick does not stop the
                // thread.
                if (optionInfo.commentShadow) {
                    Thread.Sleep(viewtimer_interval_shadow);
                } else {
                    Thread.Sleep(viewtimer_interval);
                }
            }
        }

        /**
         * 各コメントの描画位置を計算する
         */
        public virtual void CommentPosition() {

            int nLeft = 0;
            int nTop = 0;
            int nViewWidth = 0;
            int viewSpeed = 0;
            int nWidth;
            double range,speed,workWidth;

            // The step matches the sleep used in view(): 0.15 s with shadows, 0.125 s without.
            // Both dInterval and the row list advance by it.
            if (this.optionInfo.commentShadow) {
                this.dInterval += .15d;
                backPosList.move(.15);
            } else {
                this.dInterval += .125d;
                backPosList.move(.125);
            }

            // Crowding decays every 4 s, or when the stacked rows fill the band. Integer division
            // shrinks duplicateCount 10→7→4→2→1→0. Only after it reaches 0 does a later reset
            // clear MaxCommentBottom.
            if (dInterval >= 4 || !(backPosList.MaxCommentBottom < backPosList.Bottom - backPosList.Top)) {
                if (backPosList.duplicateCount > 0) {
                    backPosList.duplicateCount = backPosList.duplicateCount * 7 / 10;
                }else{
                    backPosList.MaxCommentBottom = 0;
                    backPosList.duplicateCount = 0;
                } 
                dInterval = 0;
            }

            
            // Top stacking restarts at the top once upDownViewTime seconds have passed since the
            // first comment of the current stack, or once the stack reaches the band height.
            TimeSpan workTime = viewTime - this.upStartTime;
            if ((workTime.TotalMilliseconds / 1000 >= optionInfo.upDownViewTime) ||
                !(this.upPos < backPosList.Bottom - backPosList.Top)) {
                this.upPos = 0;
            }
            // Same rule for the bottom stack, timed from downStartTime.
            workTime = viewTime - this.downStartTime;
            if ((workTime.TotalMilliseconds / 1000 >= optionInfo.upDownViewTime) ||
                !(this.bottomPos < backPosList.Bottom - backPosList.Top)) {
                this.bottomPos = 0;
            }
            // After each RemoveAt, i is decremented so the element that slides into slot i is not
            // skipped.
            for (int i = 0; i < viewList.Count; i++) {
                //終了が来たらすぐ抜ける。
                if (TerminateFlg) {
                    return;
                }
                RealiveComment viewComment = viewList[i];
                nWidth = transForm.Width;
                switch (viewComment.viewMode) {
                    case CommentViewMode.Scroll:

                        //移動距離：(基準幅 ＋ コメント幅×2) × インターバル秒 / 表示時間

                        if (optionInfo.commentShadow) {
                            speed = .15d;
                        } else {
                            speed = .125d;
                        }
                        // Distance per tick is (640 + 2×width) × step / 8 × speed%. For a 100 px
                        // comment at 100 %: 840 × 0.125 / 8 = 13.125, cast to 13 px. It crosses in
                        // about 8 s.
                        nViewWidth = standard_width + viewComment.Width * 2;
                        viewSpeed = (int)(nViewWidth * speed / scroll_viewtime * optionInfo.commentSpeed / 100);

                        nLeft = viewComment.Left - viewSpeed;
                        viewComment.Left = nLeft;
                        // A scroll comment is removed only when its right edge has passed the
                        // form's left edge.
                        if (nLeft + viewComment.Width < 0) {
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                    case CommentViewMode.Top:
                        // Top and bottom comments expire upDownViewTime seconds after their
                        // viewStartTime. viewTopShift is cleared on expiry.
                        workTime = viewTime - viewComment.viewStartTime;
                        range = workTime.TotalMilliseconds / 1000;
                        if (range > optionInfo.upDownViewTime) {
                            viewComment.viewTopShift = false;
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                    case CommentViewMode.Bottom:
                        workTime = viewTime - viewComment.viewStartTime;
                        range = workTime.TotalMilliseconds / 1000;
                        if (range > optionInfo.upDownViewTime) {
                            viewComment.viewTopShift = false;
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                }
            }

            // Only queued comments are handled here. NG and non-viewable ones are discarded, and
            // comments whose isInit is false stay queued untouched.
            for (int i = 0; i < commentList.Count; i++) {
                //終了が来たらすぐ抜ける。
                if (TerminateFlg) {
                    return;
                }
                RealiveComment comment = commentList[i];
                if (comment.NGFlag) {
                    commentList.RemoveAt(i);
                    i--;
                    continue;
                }
                if (!comment.viewFlag){

                    commentList.RemoveAt(i);
                    i--;
                    continue;
                }
                if (comment.isInit) {
                    // range is the comment's age in seconds on the viewTime clock. Subclasses
                    // change the reference time through getLiveDate.
                    workTime = viewTime - getLiveDate(comment);
                    range = workTime.TotalMilliseconds / 1000;
                    // A comment becomes visible when its age is between -0.5 and 8 s. One younger
                    // than -0.5 s stays queued, and one older than 8 s is dropped below.
                    if (range <= scroll_viewtime && range >= min_range) {
                        nWidth = transForm.Width;
                        switch (comment.viewMode) {
                            case CommentViewMode.Scroll:
                                //初回の位置を決定する。
                                nViewWidth = standard_width + comment.Width * 2;
                                // Pixels per second at the chosen speed. The integer division
                                // comes first, so 840 / 8 gives 105 at 100 %.
                                workWidth = (nViewWidth / scroll_viewtime) * (float)optionInfo.commentSpeed / 100f;
                                // The entry point is set as if the comment had scrolled for range
                                // seconds. With a form width of 800, a 100 px comment and range 2,
                                // Left is 800 − 210 = 590. A small negative range puts it just
                                // past the right edge.
                                viewSpeed = (int)((nViewWidth * range / scroll_viewtime) * optionInfo.commentSpeed / 100);
                                comment.Left = nWidth - viewSpeed;
                                // A row is picked for the comment before its position is
                                // registered, so the row list accounts for it when placing the
                                // next comment.
                                backPosList.setCommentHeightPos(comment, workWidth);
                                backPosList.addCommentPosition(comment, workWidth);
                                if (backPosList.MaxCommentBottom == 0) 
                                    dInterval -= ((comment.Left - nWidth + comment.Width) * scroll_viewtime / nViewWidth) * 100 / (float)optionInfo.commentSpeed;


                                // viewTopShift marks a comment as already placed; the top and
                                // bottom cases use it so a comment advances the stack only once.
                                if (!comment.viewTopShift) {
                                    comment.viewTopShift = true;
                                }
                                break;
                            case CommentViewMode.Top:
                                // Top comments are centered and stacked downward from upPos.
                                comment.Left = ((nWidth - comment.Width) / 2);
                                nTop = this.upPos;
                                // The first comment of a stack starts the timer used by the reset
                                // at the top of this method.
                                if (this.upPos == 0) {
                                    this.upStartTime = viewTime;
                                }
                                // If the next top slot would reach past the bottom, the row wraps.
                                // When that passes Top, the comment is pinned just above Bottom,
                                // which leaves 5 px of gap.
                                while (nTop > backPosList.Bottom - (comment.Height + 5)) {
                                    nTop -= (backPosList.Bottom - backPosList.Top);
                                    if (nTop < backPosList.Top) 
                                        nTop = backPosList.Bottom - (comment.Height + 5);
                                }
                                // The stack grows by height + 5 px. After a 20 px comment, the
                                // next top comment goes 25 px lower.
                                if (!comment.viewTopShift) {
                                    this.upPos += comment.Height + 5;
                                    comment.viewTopShift = true;
                                }
                                comment.Top = nTop;
                                // Expiry for top and bottom comments is timed from this value.
                                comment.viewStartTime = viewTime;
                                break;
                            case CommentViewMode.Bottom:
                                comment.Left = ((nWidth - comment.Width) / 2);
                                // Bottom comments stack upward from Bottom. With Bottom 480,
                                // bottomPos 0 and height 20, Top is 455.
                                nTop = (backPosList.Bottom - this.bottomPos - (comment.Height + 5));
                                if (this.bottomPos == 0) {
                                    this.downStartTime = viewTime;
                                }
                                // If the slot is above Top, it wraps down by one band height. If
                                // that lands too low, the comment is pinned at Top.
                                while (nTop < backPosList.Top) {
                                    nTop += (backPosList.Bottom - backPosList.Top);
                                    if (!(nTop < backPosList.Bottom - (comment.Height + 5))) {
                                        nTop = backPosList.Top;
                                    }
                                }
                                // The next bottom comment sits height + 5 px higher.
                                if (!comment.viewTopShift) {
                                    this.bottomPos += comment.Height + 5;
                                    comment.viewTopShift = true;
                                }
                                comment.Top = nTop;
                                comment.viewStartTime = viewTime;
                                break;
                        }
                        // Every visible comment moves from commentList to viewList in the same
                        // pass, so it is never in both lists.
                        viewList.Add(comment);
                        commentList.RemoveAt(i);
                        i--;
                        continue;
                    }
                    // A comment more than 8 s old is discarded unseen.
                    if (range > scroll_viewtime) {
                        commentList.RemoveAt(i);
                        i--;
                        continue;
                    }
                }
            }
            // Only requests a repaint; LabelPaint runs later on the UI thread and takes lockObj
            // itself.
            this.transForm.Invalidate();
        }

        /**
         * 各モード毎に開始時間の計算を行う。
         */
        public virtual DateTime getLiveDate(RealiveComment realiveComment) {
            // CommentPosition compares the returned time with viewTime to decide when a comment
            // appears; overrides may map it to another time.
            return realiveComment.commentDate;
        }

        /**
         * サイズが変更されたら、表示進行管理情報を再設定する
         */
        public void TransFormResize(Object sender, EventArgs e) {

            // Shrinking below the current Bottom rebuilds all positions. Growing only widens the
            // bounds and keeps existing rows.
            lock (lockObj) {
                if (backPosList != null) {
                    if (this.transForm.Height < backPosList.Bottom) {
                        ResizeCommentPosition();
                    }else{
                        backPosList.Width = transForm.Width;
                        backPosList.Top = 0;
                        backPosList.Bottom = this.transForm.Height;
                    }
                } else {
                    // With no list yet, a rebuild is the only way to create one.
                    ResizeCommentPosition();
                }
            }

            //デスクトップからの距離の保存
            DalvoDex.overlay.utils.TransUtils.setDiffRectInfo(this.transForm, realiveHistory.realiveInfo.appInfo);
        }

        /**
         * 表示進行管理情報を初期化する。
         */
        protected void initBackCommentList() {
            int nTop = 0;
            int nBottom = this.transForm.Height;

            // The band always starts at 0 and spans the full form height.
            backPosList = new CommentBackPositionList(this.transForm.Width, nTop , nBottom );
        }

        /// <summary>
        /// Same rules as TransFormResize, but for a size given by the caller and without saving the
        /// form's offset.
        /// </summary>
        public void changeBackPositionSize(int width, int height) {
            lock (lockObj) {
                if (backPosList != null) {
                    if (backPosList.Bottom > height) {
                        ResizeCommentPosition();
                    } else {
                        backPosList.Width = width;
                        backPosList.Top = 0;
                        backPosList.Bottom = height;
                    }
                } else {
                    ResizeCommentPosition();
                }
            }
        }

        /**
        * 表示中のコメント表示位置を再計算する。
        */
        public virtual void ResizeCommentPosition() {

            int nLeft = 0;
            int nWidth = 0;
            int nViewWidth = 0;

            double range;

            // Does nothing during shutdown, so it cannot race with doEnd's cleanup.
            if (TerminateFlg) {
                return;
            }

            // Stacking restarts from the edges. Top and bottom comments already shown keep their
            // Top values.
            this.upPos = 0;
            this.bottomPos = 0;

            initBackCommentList();

            // Every shown comment is walked again so the fresh row list knows which rows are
            // taken.
            for (int i = 0; i < viewList.Count; i++) {
                //終了が来たらすぐ抜ける。
                if (TerminateFlg) {
                    return;
                }
                RealiveComment viewComment = viewList[i];
                nWidth = transForm.Width;
                switch (viewComment.viewMode) {
                    case CommentViewMode.Scroll:

                        // The comment stays where it is; only CommentPosition moves it.
                        nViewWidth = standard_width + viewComment.Width * 2;
                        double workWidth = (nViewWidth / scroll_viewtime) * (float)optionInfo.commentSpeed / 100f;

                        // Scroll comments are re-registered at their current Left, and ones
                        // already off the left edge are removed.
                        nLeft = viewComment.Left;
                        backPosList.setCommentHeightPos(viewComment, workWidth);
                        backPosList.addCommentPosition(viewComment, workWidth);
                        if (nLeft + viewComment.Width < 0) {
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                    case CommentViewMode.Top:
                        TimeSpan workTime = viewTime - viewComment.viewStartTime;
                        range = workTime.TotalMilliseconds / 1000;
                        if (range > optionInfo.upDownViewTime) {
                            viewComment.viewTopShift = false;
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                    case CommentViewMode.Bottom:
                        workTime = viewTime - viewComment.viewStartTime;
                        range = workTime.TotalMilliseconds / 1000;
                        if (range > optionInfo.upDownViewTime) {
                            viewComment.viewTopShift = false;
                            viewList.RemoveAt(i);
                            i--;
                        }
                        break;
                }
            }
            // Repaints only when the form is visible.
            if(transForm.Visible)
                transForm.Invalidate();
        }

        /**
         * 表示中のコメントを描画する。
         */
        public void LabelPaint(PaintEventArgs e) {

            SolidBrush brush;
            // shadowBrush is disposed at the end, each text brush right after it is used.
            SolidBrush shadowBrush = new SolidBrush(Color.Black);
            
            // The comment thread changes viewList under lockObj, so it is read under it too.
            lock (lockObj) {
                for (int i = 0; i < viewList.Count; i++ ) {
                    RealiveComment comment = viewList[i];
                    // Only non-NG, viewable, non-empty comments are drawn, and only when they
                    // overlap the clip rectangle. On each axis, either the comment's start lies
                    // inside the clip or the clip's start lies inside the comment.
                    if (!comment.NGFlag && comment.viewFlag && comment.viewMode == CommentViewMode.Scroll &&
                        comment.Text != "") {
                            if ((comment.Left >= e.ClipRectangle.Left && comment.Left <= e.ClipRectangle.Right ||
                                e.ClipRectangle.Left >= comment.Left && e.ClipRectangle.Left <= (comment.Left + comment.Width)) &&
                                (comment.Top >= e.ClipRectangle.Top && comment.Top <= e.ClipRectangle.Bottom ||
                                e.ClipRectangle.Top >= comment.Top && e.ClipRectangle.Top <= (comment.Top + comment.Height))) {
                                if (optionInfo.commentShadow) {
                                    // The shadow is drawn 2 px down and right first, so the text
                                    // drawn next covers it.
                                    e.Graphics.DrawString(comment.Text, comment.Font, shadowBrush, comment.Left + 2, comment.Top + 2);
                                }
                                // A brush is made per comment from its ForeColor and disposed once
                                // the text is drawn.
                                brush = new SolidBrush(comment.ForeColor);
                                e.Graphics.DrawString(comment.Text, comment.Font, brush, comment.Left, comment.Top);
                                brush.Dispose();
                            }
                    
                    } else if (!comment.NGFlag && comment.viewFlag &&
                        (comment.viewMode == CommentViewMode.Top || comment.viewMode == CommentViewMode.Bottom) &&
                        comment.Text != "") {
                        if ((comment.Left >= e.ClipRectangle.Left && comment.Left <= e.ClipRectangle.Right ||
                                e.ClipRectangle.Left >= comment.Left && e.ClipRectangle.Left <= (comment.Left + comment.Width)) &&
                                (comment.Top >= e.ClipRectangle.Top && comment.Top <= e.ClipRectangle.Bottom ||
                                e.ClipRectangle.Top >= comment.Top && e.ClipRectangle.Top <= (comment.Top + comment.Height))) {
                            if (optionInfo.commentShadow) {
                                e.Graphics.DrawString(comment.Text, comment.Font, shadowBrush, comment.Left +2, comment.Top + 2);
                            }
                            brush = new SolidBrush(comment.ForeColor);
                            e.Graphics.DrawString(comment.Text, comment.Font, brush, comment.Left , comment.Top);
                            brush.Dispose();
                        }
                    }
                }
            }
            shadowBrush.Dispose();
        }

        /**
         * 一時停止、再開ボタンを押されたときの処理
         */
        public void btnPause_Click(Object sender, EventArgs e) {
            
            //現在表示リストに溜まっているものをリストボックスに追加してクリアする。
            if(commentListBox.IsCommentPause){

                // On resume, stacked comments are added in order. When the count has reached
                // CommentListboxLimit, the entry at index commentCount − 1 is removed first, which
                // keeps the count within the limit.
                foreach (RealiveComment comment in commentListBox.commentStack) {
                    if (commentListBox.commentCount >= optionInfo.realive.CommentListboxLimit) {
                        commentListBox.remove(commentListBox.commentCount - 1);
                    }
                    commentListBox.add(comment);
                }
                // The stack is emptied so the same comments are not added again on the next
                // resume.
                commentListBox.commentStack.Clear();
                commentListBox.IsCommentPause = false;
                commentListBox.setPauseButtonCaption("一時停止");


            }else{
                // Setting IsCommentPause starts a pause; the next click flushes commentStack and
                // switches the caption back.
                commentListBox.IsCommentPause = true;
                commentListBox.setPauseButtonCaption("表示再開");
            }
        }
        
    }
}
