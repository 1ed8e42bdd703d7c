/*
 * Fetches Twitter posts for an overlay session and forwards those matching the session's hashtags.
 * before() checks the account credentials. run() waits until startTime and tags the ad worker,
 * then repeatedly takes the oldest response queued by addStatusResult. It keeps only statuses
 * whose text contains a hashtag, logs the filtered JSON and, in NORMAL mode, sends the result over
 * TCP to tcpPort. Posting goes through tweet(), which locks twitterLib so posts never overlap.
 */
using System;
using System.Collections.Generic;
using DalvoDex.overlay.data;
using System.Threading;
using System.Windows.Forms;
using DalvoDex.overlay.utils;
using Quarivex.lib.twitter;
using Quarivex.lib.twitter.exception;
using System.Web.Script.Serialization;
using System.Collections;
using DalvoDex.overlay.message;
using DalvoDex.overlay.core.log;
using DalvoDex.share.advertise;

namespace DalvoDex.overlay.core {
    public class TwitterDataWorker : RealiveDataWorker {

        private const int hoseiValue = 100;
        private const int maxHoseiValue = 500;
        private const int averageCount = 5;

        // worker用のウエイトタイム
        private const int worker_interval = 500;


        //ユーザ設定からのツイッターインスタンス
        private TwitterAccount twitterAccount;

        /// <summary>
        /// Milliseconds that run() waits between loop passes; run() sets it to worker_interval
        /// before the loop.
        /// </summary>
        private int twitterInterval;

        /**
        * TwitterAPIオブジェクト
        */
        public TwitterLib twitterLib {
            get;
            private set;
        }

        //受信したステータス結果のリスト
        private List<TwitterStatusResult> statusResultList;

        /**
         * デリゲートイベント
         * 
         */ 
        public delegate void TwitterDelegate();


        /**
         * コンストラクタ
         */
        public TwitterDataWorker(RealiveProcessInfo realiveProcessInfo)
            : base(realiveProcessInfo) {
            
            // With isMyTwitter set, the user's own consumer key pair is used; otherwise a fixed
            // pair is used.
            if (realiveHistory.optionInfo.twitter.isMyTwitter) {
                // Postで利用する場合は、自分自身のトークンキーとシークレットキーを利用する必要がある。
                this.twitterLib = new TwitterLib(realiveHistory.optionInfo.twitter.consumerKey, realiveHistory.optionInfo.twitter.consumerSecret);
            } else {
                this.twitterLib = new TwitterLib("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET");
            }
            // twitterLib shares this logger, so library and session messages go to the same log.
            this.logger = new TwitterRealiveLogger(realiveHistory.optionInfo, realiveInfo.realiveHistory);
            this.twitterLib.logger = this.logger;
            this.twitterAccount = null;

            this.twitterInterval = this.realiveHistory.optionInfo.twitter.TimeLineInterval;
            statusResultList = new List<TwitterStatusResult>();
        }

        /**
         * リアライヴ開始前にツイッターアカウントの認証を行う。
         */
        public override bool before(){
            
            //--------------------------------------
            // ユーザステータスを取得
            //--------------------------------------
            this.twitterAccount = twitterLib.getCredensial(realiveHistory.optionInfo.twitter.accessToken, realiveHistory.optionInfo.twitter.accessTokenSecret);


            // Returns true only when an account object was returned.
            if (this.twitterAccount != null) {
                return true;
            } else {
                return false;
            }

        }

        /***
         * 処理開始
         */
        public override void run() {

            TwitterStatusResult statusResult = null;

            //初回は待ち時間を0.5秒にしておく。
            twitterInterval = worker_interval;
            // Tracks whether setAdsenseWorker has succeeded, so it is retried after the wait if it
            // threw the first time.
            bool bSetAdsenseWorker = false;
            logger.start();

            try {
                setAdsenseWorker();
                bSetAdsenseWorker = true;
            } catch {

            }
            // 放送開始時間までウエイトを挟む
            while (startTime > DateTime.Now) {

                // Anything queued before the start is cleared each second, so only results from
                // after startTime are processed.
                lock (statusResultList) {
                    if (statusResultList.Count > 0)
                        statusResultList.Clear();
                }
                Thread.Sleep(1000);
            }

            try {
                if (! bSetAdsenseWorker) {
                    setAdsenseWorker();
                    bSetAdsenseWorker = true;
                }
            } catch {

            }
            // ステータスデータ処理
            while (!(TerminateFlg)) {
                
                
                try {
                    TwitterStatusResult queued = null;
                    // The first queued response is taken off the list under its lock, since
                    // addStatusResult runs on another thread. It is removed before it is parsed,
                    // so a response that fails to parse is dropped and the later ones go on.
                    lock (statusResultList) {
                        if (statusResultList.Count > 0) {
                            queued = statusResultList[0];
                            statusResultList.RemoveAt(0);
                        }
                    }
                    if (queued != null) {
                        // The raw response is replaced by one that holds only matching statuses.
                        statusResult = analyzedJsonData(queued);

                        //Logファイル出力
                        if (logger != null) {
                            // The filtered JSON is logged, not the raw response.
                            logger.info(statusResult.jsonData);
                        }

                        //表示画面の場合は、TCP/IP経由でデータの送信を行う。
                        if (realiveProcessInfo.realiveRunMode == RealiveRunMode.NORMAL 
                            && statusResult.resultList.Count > 0) {
                            ReceiveCommentMessage receiveCommentMessage = new ReceiveCommentMessage();
                            receiveCommentMessage.statusResult = statusResult;//ここまでTcp/Ipで送ってしまう
                            receiveCommentMessage.sendTcp(realiveProcessInfo.tcpPort);
                        }
                    }
                    
                    //終了時はすぐ抜ける。
                    if (TerminateFlg) {
                        break;
                    }
                } catch (Exception) {
                }
                
                //次の処理まで待機する
                int nSleepWidth = 0;
                // The wait is taken in 200 ms slices, checking TerminateFlg before each. For 500
                // ms that is 200, 200, then the remaining 100.
                while (nSleepWidth < this.twitterInterval) {
                    //終了が来たらすぐ抜ける。
                    if (TerminateFlg) {
                        break;
                    }
                    if (twitterInterval - nSleepWidth < 200) {
                        Thread.Sleep(twitterInterval - nSleepWidth);
                        nSleepWidth = twitterInterval;
                    } else {
                        //200msec寝る
                        Thread.Sleep(200);
                        nSleepWidth += 200;
                    }
                    Application.DoEvents();
                }
            }
            // The logger is closed only after the loop ends on TerminateFlg.
            logger.end();
        }

        /**
         * TwitterJsonデータの解析
         */
        public TwitterStatusResult analyzedJsonData(TwitterStatusResult statusResult) {

            List<TwitterStatus> workList = new List<TwitterStatus>();
            
            // Hashtags are separated by spaces. Matching is a case-sensitive substring test.
            // Empty entries, from a doubled or outer space, are dropped, since they would match
            // every post.
            string[] tweetKey = realiveHistory.realiveInfo.liveMedia.HashTag.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Rate-limit fields are copied over unchanged.
            TwitterStatusResult workStatusResult = new TwitterStatusResult();
            workStatusResult.RemainCount = statusResult.RemainCount;
            workStatusResult.ResetTime = statusResult.ResetTime;
            
            
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The response must hold a top-level "statuses" array; otherwise this throws, and
            // run()'s catch drops the response.
            Dictionary<string, object> jsonResult = serializer.Deserialize<Dictionary<string, object>>(statusResult.jsonData);
            ArrayList statuses = (ArrayList)jsonResult["statuses"];

            // Non-matching statuses are removed from the parsed array itself, with i decremented,
            // so the re-serialized JSON holds only kept statuses. For [a, b, c] with b unmatched,
            // c is checked next at b's old index. A blank HashTag matches nothing, so every status
            // is removed.
            for (int i = 0; i < statuses.Count; i++) {
                Dictionary<string, object> status = (Dictionary<string, object>)statuses[i];
                TwitterStatus workStatus = new TwitterStatus(status);
                bool existKeywordFlag = false;
                foreach (string key in tweetKey) {
                    if (workStatus.Text.Contains(key)) {
                        existKeywordFlag = true;
                        break;
                    }
                }
                
                if (existKeywordFlag) {
                    workList.Add(workStatus);
                } else {
                    statuses.Remove(status);
                    i--;
                }
            }
            // jsonData and resultList then describe the same filtered set.
            workStatusResult.jsonData = serializer.Serialize(jsonResult);
            workStatusResult.resultList = workList;
            return workStatusResult;
        }

        /**
         * 受信したステータス結果を追加する
         */
        public void addStatusResult(TwitterStatusResult statusResult) {
            // Results arriving before startTime are discarded, not queued.
            if (startTime <= DateTime.Now) {
                lock (statusResultList) {
                    statusResultList.Add(statusResult);
                }
            }
        }
        

        /***
         * tweetメソッド
         */
        public void tweet(String content) {
            // The lock on twitterLib makes concurrent callers post one at a time.
            lock (twitterLib) {
                twitterLib.UpdateStatusOAuth(content, realiveHistory.optionInfo.twitter.accessToken, realiveHistory.optionInfo.twitter.accessTokenSecret);
            }
        }

        public override PostCommentResponseMessage postComment(PostCommentRequestMessage message) {
            PostCommentResponseMessage postCommentResponseMessage = new PostCommentResponseMessage();
            // responseCode is 0 on success and -1 on any exception, with a fixed error message.
            try {
                tweet(message.comment);
                postCommentResponseMessage.responseCode = 0;
            } catch (Exception) {
                postCommentResponseMessage.responseCode = -1;
                postCommentResponseMessage.message = "Twitterへの投稿に失敗しました。";
            }
            return postCommentResponseMessage;
        }

        private void setAdsenseWorker() {
            
            // Returns without doing anything when no ad worker is set.
            if (adsenseWorker == null)
                return;
            
            List<string> tagList = new List<string>();
            // The tags are the session name, the category name if one is set, and each hashtag.
            // Here HashTag is split on single spaces, so empty entries are kept.
            tagList.Add(realiveHistory.realiveInfo.RealiveName);
            if(realiveHistory.category != null)
                tagList.Add(realiveHistory.category.categoryName);

            string[] tweetKey = realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ');
            foreach (string key in tweetKey) {
                tagList.Add(key);
            }
            if (tagList.Count == 0) {
                        
                tagList.Add("twitter");
                tagList.Add("sns");
            }

            adsenseWorker.amazonSearchWithOverlay(tagList.ToArray());
        }
    }
}
