/*
 * Receives a live channel's comments and forwards them. before() logs in with the configured mail
 * address. run() on a background thread connects through NicoLive and takes received comments out
 * of its commentList every 500 ms; in StandardAlone mode it sends them, together with the channel
 * info, over TCP to realiveProcessInfo.tcpPort. Between 4:01 and 4:09 each day it checks the
 * channel again and, when the thread id has changed, reconnects and starts a new log file. The
 * logger starts at the top of run() and ends after the final disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DalvoDex.overlay.NicoLiveAPI;
using DalvoDex.overlay.data;

using System.Windows.Forms;

using DalvoDex.overlay.core.log;
using DalvoDex.overlay.message;

using System.Threading;
using DalvoDex.overlay;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay.core
{
    public class NicoLiveDataWorker : RealiveDataWorker
    {
        public delegate void NicoDelegate();

        NicoLive nicoLive;
        NicoChannelInfo channelInfo;

        /// <summary>
        /// Pause in milliseconds between passes of run().
        /// </summary>
        const int time_interval = 500;

        public NicoLiveDataWorker(RealiveProcessInfo realiveProcessInfo)
            : base(realiveProcessInfo)
        {
            nicoLive = new NicoLive(realiveHistory.optionInfo);
            logger = new NicoLiveLogger(realiveHistory.optionInfo, realiveHistory);
            nicoLive.logger = logger;
        }

        public override bool before()
        {
            // With no mail address there is no login attempt. A login that fails or throws also
            // returns false.
            if (realiveHistory.optionInfo.optionNico.loginMailAddress == null
                || realiveHistory.optionInfo.optionNico.loginMailAddress.Trim().Length == 0)
            {
                return false;
            }

            try
            {
                if (!nicoLive.login())
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 実況情報の取得 (バックグラウンドスレッドで実行される)
        /// </summary>
        public override void run()
        {
            bool adsenseInit = false;
            bool backUp184 = false;
            bool nicoAuthComplete = false;

            // Logging starts before the wait for startTime and ends only after the disconnect at
            // the end of run().
            logger.start();

            try
            {
                setAdsenseWorker();
                adsenseInit = true;
            }
            catch
            {
            }

            // Waits for startTime in one-second steps and pumps the message queue each time.
            // Unlike the main loop, this wait does not check TerminateFlg.
            while (startTime > DateTime.Now)
            {
                Thread.Sleep(1000);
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

            while (!TerminateFlg)
            {
                try
                {
                    // start() runs once. If it throws, nicoAuthComplete stays false and it is
                    // tried again on the next pass.
                    if (!nicoAuthComplete)
                    {
                        nicoLive.start(realiveHistory.realiveInfo.liveMedia.channelListInfo);
                        channelInfo = nicoLive.channelInfo;
                        nicoAuthComplete = true;
                    }

                    // A dropped connection is reopened before each read.
                    if (!nicoLive.isTcpConnect)
                    {
                        nicoLive.reconnect();
                    }

                    List<NicoLiveComment> liveCommentList = new List<NicoLiveComment>();

                    int count = 0;
                    // Count is read again at each step while the front is removed, so roughly half
                    // the list is read per pass, and at most 30 in-range comments are forwarded.
                    // Comments dated before startTime are removed without being forwarded. If
                    // handling throws before RemoveAt, that comment stays at the front.
                    for (int i = 0; i < nicoLive.commentList.Count; i++)
                    {
                        NicoLiveComment liveComment;
                        // The connection's reader thread adds to the list under its lock.
                        lock (nicoLive.commentList)
                        {
                            liveComment = nicoLive.commentList[0];
                        }
                        try
                        {
                            if (startTime <= liveComment.date)
                            {
                                liveCommentList.Add(liveComment);
                                count++;
                            }

                            lock (nicoLive.commentList)
                            {
                                nicoLive.commentList.RemoveAt(0);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        //負荷が溜まった時の処理
                        if (count == 30)
                        {
                            break;
                        }

                        if (TerminateFlg)
                        {
                            break;
                        }
                    }

                    // Only StandardAlone mode sends the batch; in any other run mode, the comments
                    // taken above are not sent from here.
                    if (realiveProcessInfo.realiveRunMode == RealiveRunMode.StandardAlone
                        && liveCommentList.Count > 0)
                    {
                        ReceiveCommentMessage responseMessage
                            = new ReceiveCommentMessage();
                        responseMessage.nicoCommentList = liveCommentList;
                        responseMessage.channelInfo = channelInfo;
                        try
                        {
                            responseMessage.sendTcp(realiveProcessInfo.tcpPort);
                        }
                        catch
                        {
                            // Put back in front, so they go out on the next pass.
                            lock (nicoLive.commentList)
                            {
                                nicoLive.commentList.InsertRange(0, liveCommentList);
                            }
                            // Rethrown so the outer catch ends the pass; the comments put back are
                            // sent again after the pause.
                            throw;
                        }
                    }

                    

                    if (TerminateFlg)
                    {
                        break;
                    }

                    DateTime now = DateTime.Now;

                    //184実況時
                    if (now.Hour == 4 && now.Minute >= 1 && now.Minute < 10 && !backUp184)
                    {
                        try
                        {
                            //チャンネル情報の更新
                            NicoChannelInfo nicoChannelInfo =
                                nicoLive.setChannelInfo(realiveHistory.realiveInfo.liveMedia.channelListInfo);
                            // A changed thread id means a new thread: disconnect, move the logger
                            // to its next file, then reconnect with the new channel info.
                            // channelInfo is copied afterwards so later batches carry it.
                            if (!channelInfo.threadId.Equals(nicoChannelInfo.threadId))
                            {
                                nicoLive.disconnect();
                                NicoLiveLogger nicoLogger = (NicoLiveLogger)logger;
                                nicoLogger.nextFile();

                                nicoLive.channelInfo = nicoChannelInfo;
                                nicoLive.restartConnect();
                                backUp184 = true;

                                channelInfo = nicoLive.channelInfo;
                            }
                        }
                        catch
                        {
                        }
                    }
                    else if (now.Hour != 4)
                    {
                        backUp184 = false;
                    }
                }
                catch (Exception ex)
                {
                }

                System.Threading.Thread.Sleep(time_interval);
                Application.DoEvents();
            }
            
            //ちゃんと切断していないと、問答無用で次に進むとエラーになる

            try
            {
                // Errors on disconnect are dropped so that logger.end() still runs.
                nicoLive.disconnect();
            }
            catch
            {
            }

            logger.end();
        }

        public void postComment(string stCommand, string stComment, bool check184)
        {
            // When nicoLive is null, nothing is written and no error is raised.
            if (nicoLive != null)
            {
                nicoLive.writeComment(stCommand, stComment, check184);
            }
        }

        public override PostCommentResponseMessage postComment(PostCommentRequestMessage message)
        {
            // responseCode 0 means writeComment returned normally. Any exception becomes -1 with a
            // fixed message, and the exception itself is dropped.
            PostCommentResponseMessage responseMessage = new PostCommentResponseMessage();

            try
            {
                this.postComment(message.command, message.comment, message.check184);
                responseMessage.responseCode = 0;
            }
            catch
            {
                responseMessage.responseCode = -1;
                responseMessage.message = "書き込み時にエラーが発生しました。";
            }

            return responseMessage;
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
            // lastRes is split on single spaces, so each word becomes a keyword, and doubled
            // spaces add empty ones.
            if (realiveHistory.realiveInfo.liveMedia.channelListInfo.threadInfo.lastRes != null)
            {
                string[] lastResSplit =
                    realiveHistory.realiveInfo.liveMedia.channelListInfo.threadInfo.lastRes.Split(' ');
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
    }
}
