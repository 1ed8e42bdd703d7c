/*
 * Shows a live channel's comments as an overlay. addComment, on another thread, appends each
 * received batch to nicoLiveCommentList. run() on a background thread takes comments from the
 * front of that queue every 150 ms and wraps each one in a NicoComment with the current
 * channelInfo. Each comment is checked against start time, the NG rules and the penalty list, and
 * the ones that pass go to the drawing list, the graph list and the comment list box. When a batch
 * comes from a new thread id while older comments are still queued, addComment marks the last
 * queued comment, and run() switches to nextChannelInfo after handling it. That way each comment
 * is built with the channel it arrived under.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

using DalvoDex.overlay.core.log;
using DalvoDex.overlay.NicoLiveAPI;

using DalvoDex.overlay.message;
using System.Windows.Forms;

using DalvoDex.overlay;

namespace DalvoDex.overlay.core
{
    public class NicoLiveViewWorker : RealiveViewWorker
    {
        public delegate void NicoDelegate();

        /// <summary>
        /// Channel info given to every NicoComment that run() builds. The first message sets it;
        /// after that, addComment or run() changes it at a thread switch.
        /// </summary>
        public NicoChannelInfo channelInfo;
        /// <summary>
        /// The last comment queued under the old thread id. run() compares against it by reference;
        /// it is null when no switch is waiting.
        /// </summary>
        NicoLiveComment lastComment;
        public NicoChannelInfo nextChannelInfo;
        

        /// <summary>
        /// Queue from addComment to run(); both sides lock on the list itself.
        /// </summary>
        private List<NicoLiveComment> nicoLiveCommentList;

        public NicoLiveViewWorker(RealiveHistory realiveHistory, TransForm transForm, IniFileInfo iniFileInfo)
            : base(realiveHistory, transForm, iniFileInfo)
        {
            nicoLiveCommentList = new List<NicoLiveComment>();
            lastComment = null;
            nextChannelInfo = null;
            channelInfo = null;
        }

        public override bool before()
        {
            // Always lets the run start; this worker needs no setup before run().
            return true;
        }

        /// <summary>
        /// 実況情報の取得 (バックグラウンドスレッドで実行される)
        /// </summary>
        public override void run()
        {
            NicoComment nicoComment;

            bool adsenseInit = false;

            try
            {
                setAdsenseWorker();
                adsenseInit = true;
            }
            catch
            {
            }

            // Waits in one-second steps until startTime, pumping the message queue, and ends early
            // when TerminateFlg is set.
            while (startTime > DateTime.Now && !TerminateFlg)
            {
                System.Threading.Thread.Sleep(1000);
                Application.DoEvents();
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
        
            while(!TerminateFlg)
            {
                try
                {
                    List<NicoComment> nicoList = new List<NicoComment>();
                    List<RealiveComment> initList = new List<RealiveComment>();

                    // Count is read again while items leave the front, so about half the queue is
                    // taken per pass; the rest waits for the next pass.
                    for (int j = 0; j < nicoLiveCommentList.Count; j++)
                    {
                        NicoLiveComment liveComment;
                        lock (nicoLiveCommentList)
                        {
                            liveComment = nicoLiveCommentList[0];
                            // Taken off the queue first, so a comment that throws below is not
                            // tried again and the later ones go on.
                            nicoLiveCommentList.RemoveAt(0);
                        }
                        try
                        {
                            // The comparison is strict, so a comment dated exactly at startTime is
                            // dropped, with no flag and no penalty check.
                            if (startTime < liveComment.date)
                            {
                                nicoComment = new NicoComment(liveComment, channelInfo, optionInfo, transForm);

                                // A comment that fails the NG check is flagged and still passed to
                                // the penalty check, whose result is ignored. One that passes the
                                // NG check but is caught by the penalty list is only flagged. Only
                                // a comment that passes both is shown.
                                if (!NGUtils.ngCheckNicoJk(realiveHistory, liveComment))
                                {
                                    if (!penaltyList.checkCommentNGCheck(nicoComment))
                                    {
                                        // The drawing thread takes from commentList under viewList's lock.
                                        lock (viewList)
                                        {
                                            commentList.Add(nicoComment);
                                        }
                                        initList.Add(nicoComment);

                                        graphViewCommentList.Add(nicoComment);

                                        nicoList.Add(nicoComment);
                                    }
                                    else
                                    {
                                        nicoComment.NGFlag = true;
                                    }
                                }
                                else
                                {
                                    nicoComment.NGFlag = true;
                                    penaltyList.checkCommentNGCheck(nicoComment);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // The marker is checked even for comments that were dropped or failed, so
                        // the switch still happens when the last old-thread comment is filtered
                        // out. Example: with 5 comments queued from thread A, a batch from thread
                        // B marks the fifth; comments 1-5 use A's info and the first B comment
                        // uses B's.
                        if (liveComment == lastComment)
                        {
                            if (nextChannelInfo != null)
                            {
                                // When nextChannelInfo is null, the current channelInfo is kept.
                                channelInfo = nextChannelInfo;
                            }
                            lastComment = null;
                        }

                        if (TerminateFlg)
                        {
                            break;
                        }
                    }

                    // Invoke waits until the form thread has run init on each new comment.
                    transForm.Invoke(
                        (NicoDelegate)(() =>
                                                    {
                                                        foreach (RealiveComment realiveComment in initList)
                                                        {
                                                            if (!realiveComment.isInit)
                                                            {
                                                                try
                                                                {
                                                                    realiveComment.init();
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }
                                                            }
                                                        }
                                                        initList = null;
                                                    }
                                                )
                    );

                    penaltyList.limitReset();

                    if (commentListBox != null)
                    {
                        // Five comments per Invoke: 12 comments give 3 calls and 10 also give 3,
                        // the last covering none. The lambda reads the current j because Invoke
                        // waits for it.
                        for (int j = 0; j < nicoList.Count / 5 + 1; j++)
                        {
                            transForm.Invoke((NicoDelegate)(() =>
                            {
                                for (int i = j * 5; i < (j * 5) + 5 && i < nicoList.Count; i++)
                                {
                                    NicoComment boxComment = nicoList[i];
                                    // A paused or hidden box gets the comment on its stack,
                                    // dropping index 0 at CommentListboxLimit. A visible box
                                    // removes the entry at commentCount-1 at the limit, then adds
                                    // the comment.
                                    if (commentListBox.IsCommentPause || !commentListBox.Visible)
                                    {
                                        if (commentListBox.commentStack.Count >= optionInfo.realive.CommentListboxLimit)
                                        {
                                            commentListBox.removeStack(0);
                                        }
                                        commentListBox.addStack(boxComment);
                                    }
                                    else
                                    {
                                        if (commentListBox.commentCount >= optionInfo.realive.CommentListboxLimit)
                                        {
                                            commentListBox.remove(commentListBox.commentCount - 1);
                                        }
                                        commentListBox.add(boxComment);
                                    }

                                }

                            }));
                            if (TerminateFlg)
                            {
                                break;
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

                // Every pass, including one that threw, pauses 150 ms and pumps messages.
                System.Threading.Thread.Sleep(150);
                Application.DoEvents();
            }
            
        }

        private void setAdsenseWorker()
        {
            if (adsenseWorker == null)
            {
                return;
            }

            List<string> searchWords = new List<string>();
            searchWords.Add(realiveHistory.realiveInfo.RealiveName);
            if (realiveHistory.category != null)
            {
                searchWords.Add(realiveHistory.category.categoryName);
            }
            searchWords.Add(realiveHistory.realiveInfo.liveMedia.channelListInfo.channelName);
            // lastRes is split on single spaces, so doubled spaces add empty keywords.
            if (realiveHistory.realiveInfo.liveMedia.channelListInfo.threadInfo.lastRes != null)
            {
                string[] lastResSplit
                    = realiveHistory.realiveInfo.liveMedia.channelListInfo.threadInfo.lastRes.Split(' ');
                foreach (string lastRes in lastResSplit)
                {
                    searchWords.Add(lastRes);
                }
            }

            if (searchWords.Count == 0)
            {
                searchWords.Add("ニコニコ");
                searchWords.Add("動画");
                searchWords.Add("実況");
            }

            adsenseWorker.amazonSearchWithOverlay(searchWords.ToArray());
        }


        /// <summary>
        /// 過去全ログに対し、NGかを再度行います。
        /// </summary>
        public override void NGReset()
        {
            // The drawing thread changes viewList under its lock.
            lock (viewList)
            {
                // Reruns only the NG word check on the shown comments, against the original live
                // comment, so penalty flags are not reapplied. Every entry must be a NicoComment
                // for the cast to hold.
                foreach (RealiveComment rc in viewList)
                {
                    rc.NGFlag = false;
                    NicoComment nicoComment = (NicoComment)rc;
                    if (NGUtils.ngCheckNicoJk(realiveHistory, nicoComment.liveComment))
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

        /// <summary>
        /// Assumes message.channelInfo is not null. With an empty queue, a changed thread id takes
        /// effect at once; otherwise it waits until the comments queued from the old thread have
        /// been shown.
        /// </summary>
        public override void addComment(ReceiveCommentMessage message)
        {

            List<NicoLiveComment> nicoLiveList = message.nicoCommentList;
            lock (nicoLiveCommentList)
            {
                // The first message sets channelInfo directly, whatever its thread id.
                if (channelInfo == null)
                {
                    channelInfo = message.channelInfo;
                }
                else
                {
                    if (!channelInfo.threadId.Equals(message.channelInfo.threadId))
                    {
                        if (nicoLiveCommentList.Count == 0)
                        {
                            lastComment = null;
                            channelInfo = message.channelInfo;
                        }
                        else
                        {
                            // A switch already waiting keeps its last old-thread comment.
                            if (lastComment == null)
                            {
                                lastComment = nicoLiveCommentList[nicoLiveCommentList.Count - 1];
                            }
                            // Each later message from a different thread id overwrites this, so
                            // the newest info is the one applied when run() reaches the marker.
                            nextChannelInfo = message.channelInfo;
                        }
                    }
                }

                // The batch is appended after the marker is chosen, so the marker stays the last
                // comment of the old thread.
                foreach (NicoLiveComment article in nicoLiveList)
                {
                    nicoLiveCommentList.Add(article);
                }
            }
        }
    }
}
