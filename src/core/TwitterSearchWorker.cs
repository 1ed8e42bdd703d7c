/*
 * Polls a Twitter search on a background thread for the combined hashtag words of the registered
 * processes and hands each non-empty result to every process's TwitterDataWorker. addProcess,
 * removeProcess and changeKeyword keep searchWordList as the distinct trimmed words of the
 * processes' tags, and run reads it before each request. After every request setInterval retunes
 * the wait from the post count and the rate-limit figures in the result. modifyTwitterSetup only
 * raises a flag that run acts on at the start of its next pass; doStart starts the thread and
 * doEnd waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Quarivex.lib.twitter;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.core
{
    public class TwitterSearchWorker
    {

        /// <summary>
        /// Lower bound, in milliseconds per post of deviation from the average, of the step
        /// setInterval uses to move the interval.
        /// </summary>
        private const int hoseiValue = 100;
        /// <summary>
        /// Upper bound of that step; setInterval also uses it as the shortest interval when
        /// TimeLineInterval minus TimeLineRange is negative.
        /// </summary>
        private const int maxHoseiValue = 500;
        /// <summary>
        /// Weight of the starting guess in setInterval's running average: together with the 25
        /// added to the post total it counts as five earlier requests of five posts each, so the
        /// first results move the average only partly.
        /// </summary>
        private const int averageCount = 5;

        /// <summary>
        /// 終了フラグ
        /// </summary>
        private bool terminateFlg;

        /// <summary>
        /// twitterラ?ブラリ
        /// </summary>
        public TwitterLib twitterLib { get; set; }

        /// <summary>
        /// 検索キーワ?ドリスト
        /// </summary>
        public List<string> searchWordList { get; set; }

        /// <summary>
        /// ツイ?トリスト
        /// </summary>
        public List<TwitterStatus> tweetList { get; set; }

        /// <summary>
        /// データ受信用スレッド
        /// </summary>
        internal Thread workerThread;

        /// <summary>
        /// twitterのフォ?ムミリ?
        /// </summary>
        private int twitterInterval;

        /// <summary>
        /// RealiveProcessInfoのリスト
        /// </summary>
        public List<RealiveProcessInfo> processList { get; set; }

        /// <summary>
        /// オプション情報
        /// </summary>
        public OptionInfo optionInfo { get; set; }

        /// <summary>
        /// Twitter情報
        /// </summary>
        public Quarivex.lib.twitter.TwitterAccount twitterAccount { get; private set; }

        /// <summary>
        /// Running totals since the last rate-limit reset: run counts requestCount up before each
        /// setInterval call, setInterval adds each result's posts to tweetTotalCount, and both are
        /// zeroed when no requests remain.
        /// </summary>
        private int tweetTotalCount;
        private int requestCount;

        /// <summary>
        /// Milliseconds per remaining request, measured by setInterval on the first request after a
        /// reset; later steps are halved when they would carry the interval further from it.
        /// </summary>
        private float firstAverage;
        /// <summary>
        /// Copied from the options by changeTwitterSetup and resetOption; run sends no request
        /// while either token is null or empty.
        /// </summary>
        private string accessToken;
        private string accessTokenSecret;
        /// <summary>
        /// Set by modifyTwitterSetup and cleared by changeTwitterSetup, so the rebuild happens on
        /// the worker thread between requests.
        /// </summary>
        private bool isTwitterChange;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="optionInfo">オプション情報</param>
        public TwitterSearchWorker(OptionInfo optionInfo)
        {
            //オプション情報の設定
            this.optionInfo = optionInfo;

            //検索ワードの設定
            searchWordList = new List<string>();

            //プロセスリストの作成
            processList = new List<RealiveProcessInfo>();

            //終了フラグの設定
            terminateFlg = true;

            //ワーカースレッドの初期化
            workerThread = null;

            tweetList = new List<TwitterStatus>();

            // The first wait uses the configured interval; setInterval replaces it after the first
            // request.
            twitterInterval = optionInfo.twitter.TimeLineInterval;

            tweetTotalCount = 0;
            requestCount = 0;
            this.twitterAccount = null;
            // Loads the tokens and creates twitterLib here, so the worker can poll without the
            // twitterLib property being set by hand.
            changeTwitterSetup();
        }

        /// <summary>
        /// スレット開始
        /// </summary>
        public void doStart() {
            terminateFlg = false;

            workerThread = new Thread(new ThreadStart(this.run));
            workerThread.Start();
        }

        public void run()
        {
            TwitterStatusResult statusResult = null;

            while (!terminateFlg)
            {
                // If changeTwitterSetup throws before clearing the flag, the flag stays set and
                // the rebuild is tried again on the next pass.
                if (isTwitterChange) {
                    try
                    {
                        changeTwitterSetup();
                    }
                    catch (Exception)
                    {

                    }
                }
                // Without both tokens the pass makes no request and only waits the interval.
                if (accessToken != null && accessToken.Length > 0 && accessTokenSecret != null && accessTokenSecret.Length > 0)
                {
                    try
                    {
                        // The account is fetched once and kept; changeTwitterSetup and resetOption
                        // set it to null to force a new fetch, and a null result is fetched again
                        // on the next pass.
                        if (this.twitterAccount == null)
                        {
                            this.twitterAccount = twitterLib.getCredensial(accessToken, accessTokenSecret);
                        }
                        if (searchWordList.Count > 0)
                        {
                            if (this.twitterAccount != null)
                            {
                                // One request covers every word in the list.
                                statusResult = twitterLib.getSearchStatusList(searchWordList, DateTime.Now, accessToken, accessTokenSecret);
                                // Counted before setInterval so that its first call after a reset
                                // sees requestCount 1 and records firstAverage.
                                requestCount++;
                                // Runs for empty results too, so a result with fewer posts than
                                // the average pushes the interval up.
                                setInterval(statusResult);
                                if (statusResult.resultList.Count > 0)
                                {
                                    sendResultData(statusResult);
                                }
                            }
                        }

                        if (terminateFlg) { break; }

                    }
                    catch (Exception)
                    {
                    }
                }

                // Waits the interval in slices of at most 200 ms so a terminate request from doEnd
                // is seen within one slice; for example 1050 ms is slept as five slices of 200 and
                // one of 50. A zero or negative interval skips the wait.
                for (int i = 0; i < twitterInterval; )
                {
                    if (terminateFlg)
                    {
                        break;
                    }
                    if (twitterInterval - i < 200)
                    {
                        System.Threading.Thread.Sleep(twitterInterval - i);
                        i = twitterInterval;
                    } else
                    {
                        System.Threading.Thread.Sleep(200);
                        i = i + 200;
                    }

                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }


        /// <summary>
        /// スレット終了
        /// </summary>
        public void doEnd()
        {
            // Raises the flag, then loops until the worker thread is no longer alive, calling
            // DoEvents each pass so the calling UI thread keeps handling messages; with no thread
            // started it returns at once.
            terminateFlg = true;
            //ワークスレットの終了待機(監視はスレットの終了を確認し終了する）
            bool threadEndFlg = false;
            while (!threadEndFlg)
            {
                if (workerThread != null)
                {
                    try
                    {
                        if (!workerThread.IsAlive)
                        {
                            threadEndFlg = true;
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    threadEndFlg = true;
                }
                System.Windows.Forms.Application.DoEvents();
            }
        }

        /// <summary>
        /// 受信データをプロセスに送信
        /// </summary>
        /// <param name="statusResult">受信データ</param>
        private void sendResultData(TwitterStatusResult statusResult)
        {
            // Each process gets the result of its own clone() call. The cast expects every
            // process's worker to be a TwitterDataWorker; any other type throws
            // InvalidCastException, which run catches, so the processes after it get nothing for
            // that result.
            for (int i = 0; i < processList.Count; i++)
            {
                RealiveProcessInfo procInfo = processList[i];
                TwitterDataWorker worker = (TwitterDataWorker)procInfo.realiveDataWorker;
                worker.addStatusResult(statusResult.clone());
            }
        }

        /// <summary>
        /// プロセス追加
        /// </summary>
        /// <param name="procInfo">プロセス</param>
        public void addProcess(RealiveProcessInfo procInfo)
        {
            processList.Add(procInfo);

            {
                //複数のキーワ?ドの場合、空白で分けて?く
                String[] words = procInfo.realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ');
                // Each trimmed non-empty piece is added once; for example the tag "#a  #b #a" adds
                // #a and #b. The list keeps no count of users, so removeProcess and changeKeyword
                // look through the other processes before dropping a word.
                foreach (String word in words)
                {
                    if (word != null && word.Trim().Length > 0)
                    {
                        String trimWord = word.Trim();
                        if (!searchWordList.Contains(trimWord))
                        {
                            searchWordList.Add(trimWord);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// プロセス削除
        /// </summary>
        /// <param name="procInfo">プロセス</param>
        public void removeProcess(RealiveProcessInfo procInfo)
        {
            //対象のプロセスを検索
            RealiveProcessInfo targetProc = null;
            // Matches by tcpPort rather than by reference and takes the first match; with no match
            // Remove(null) leaves the list unchanged.
            foreach (RealiveProcessInfo proc in processList)
            {
                if (procInfo.tcpPort == proc.tcpPort)
                {
                    targetProc = proc;
                    break;
                }
            }

            //プロセスリストから削除
            processList.Remove(targetProc);

            {

                //不要になった検索ワ?ドを検索ワ?ドリストから外す
                String[] words = procInfo.realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ');
                // The words come from the procInfo argument's tag, not from the listed entry found
                // above.
                foreach (String word in words)
                {
                    if (word != null && word.Trim().Length > 0)
                    {
                        String trimWord = word.Trim();
                        //削除対象の検索ワ?ドが他のプロセスで存?するか確?する。存?しない場合
                        bool isExist = false;
                        foreach (RealiveProcessInfo proc in processList)
                        {
                            // The word is kept only if another process has it as one of its own
                            // space-separated tags.
                            if (proc.realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ').Contains(trimWord))
                            {
                                isExist = true;
                                break;
                            }
                        }

                        if (!isExist)
                        {
                            //検索ワードを削除
                            searchWordList.Remove(trimWord);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 検索ワ?ド文字列が変更した場合実行
        /// </summary>
        /// <param name="beforeKeyword">前の検索ワ?ド文字列</param>
        /// <param name="procInfo">プロセス情報</param>
        public void changeKeyword(String beforeKeyword, RealiveProcessInfo procInfo) {

            // Both strings are split on single spaces, so doubled spaces give empty pieces, which
            // the trimmed checks below skip.
            List<String> beforeWords = beforeKeyword.Split(' ').ToList();
            List<String> afterWords = procInfo.realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ').ToList();

            //重複する検索ワードと、変更前後で共通の検索ワードを除外する
            for (int i = 0; i < afterWords.Count; i++)
            {
                for (int j = i + 1; j < afterWords.Count; j++)
                {
                    if (afterWords[i].Equals(afterWords[j]))
                    {
                        afterWords.RemoveAt(j);
                        j--;
                    }
                }
                // Example: before "#a #b #a" and after "#b #c". The first pass collapses
                // beforeWords to #a, #b, then the shared #b is taken out of both lists, leaving #a
                // to drop and #c to add. After a match i steps back, so the next pass counts as i
                // == 0 again and repeats the duplicate sweep, which then finds nothing.
                for (int k = 0; k < beforeWords.Count; k++)
                {
                    if (i == 0)
                    {
                        for (int m = k + 1; m < beforeWords.Count; m++)
                        {
                            if (beforeWords[k].Equals(beforeWords[m]))
                            {
                                beforeWords.RemoveAt(m);
                                m--;
                            }
                        }
                    }
                    if (afterWords[i].Equals(beforeWords[k]))
                    {
                        // Taking the match out of both lists means a word kept across the change
                        // is neither removed from nor re-added to searchWordList.
                        afterWords.RemoveAt(i);
                        i--;
                        beforeWords.RemoveAt(k);
                        break;
                    }
                }
            }

            //不要になった検索ワ?ドを外す
            foreach (String word in beforeWords)
            {
                if (word != null && word.Trim().Length > 0)
                {
                    String trimWord = word.Trim();
                    //削除対象の検索ワ?ドが他のプロセスで存?するか確?する。存?しない場合
                    bool isExist = false;
                    foreach (RealiveProcessInfo proc in processList)
                    {
                        // Callers set procInfo's tag to the new string first, as the tcpPort
                        // overload does, so the changed process is skipped here.
                        if (proc != procInfo)
                        {
                            if (proc.realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ').Contains(trimWord))
                            {
                                isExist = true;
                                break;
                            }
                        }
                    }

                    if (!isExist)
                    {
                        //検索ワードを削除
                        searchWordList.Remove(trimWord);
                    }
                }
            }

            //新し検索ワ?ドを追加
            foreach (String word in afterWords)
            {
                if (word != null && word.Trim().Length > 0)
                {
                    String trimWord = word.Trim();
                    if (!searchWordList.Contains(trimWord))
                    {
                        //検索ワードを追加
                        searchWordList.Add(trimWord);
                    }
                }
            }

        }

        /// <summary>
        /// 検索ワ?ド文字列が変更した場合実行
        /// </summary>
        /// <param name="tcpPort">プロセスのTCPポート</param>
        /// <param name="afterKeyword">新しい検索ワード文字列</param>
        public void changeKeyword(int tcpPort, String afterKeyword)
        {

            RealiveProcessInfo procInfo = null;
            foreach (RealiveProcessInfo proc in processList)
            {
                if (proc.tcpPort == tcpPort)
                {
                    procInfo = proc;
                    break;
                }
            }

            // An unknown port changes nothing.
            if (procInfo != null)
            {
                String beforeKeyword = procInfo.realiveHistory.realiveInfo.liveMedia.HashTag;
                // The new string is written onto the process's liveMedia before the lists are
                // reconciled, which the other overload relies on.
                procInfo.realiveHistory.realiveInfo.liveMedia.HashTag = afterKeyword;

                changeKeyword(beforeKeyword, procInfo);
            }
        }

        /// <summary>
        /// 結果の情報のよってポーリング間のミリ?指定
        /// </summary>
        /// <param name="statusResult">ポ?リングの返信結果</param>
        private void setInterval(TwitterStatusResult statusResult)
        {
            // The interval is kept within the configured interval plus or minus TimeLineRange; for
            // example 5000 and 2000 give 3000 to 7000. A negative lower bound, as 1000 and 2000
            // would give, becomes 500.
            int maxInterval = optionInfo.twitter.TimeLineInterval + optionInfo.twitter.TimeLineRange;
            int minInterval = optionInfo.twitter.TimeLineInterval - optionInfo.twitter.TimeLineRange;
            if (minInterval < 0)
            {
                minInterval = maxHoseiValue;
            }

            TimeSpan timeToReset = statusResult.ResetTime - DateTime.Now;

            tweetTotalCount = tweetTotalCount + statusResult.resultList.Count;

            // Posts per request over the requests since the last reset, starting from a guess of
            // five.
            float averageSpeed = (float)(tweetTotalCount + 25) / (requestCount + averageCount);
            // Milliseconds available per remaining request until the limit resets.
            float requestSpeed = (float)(timeToReset.TotalMilliseconds / (statusResult.RemainCount + 1));
            if (requestCount == 1)
            {
                firstAverage = requestSpeed;
            }

            // Worked example with interval 5000 and range 2000, first request: 10 posts, 179
            // requests left, reset in 900000 ms. averageSpeed is 35/6, about 5.83, requestSpeed
            // and firstAverage are 900000/180 = 5000, and diff is 0 so it is raised to 100.
            float diff = Math.Abs(twitterInterval - firstAverage) / averageSpeed;
            if (diff < hoseiValue)
            {
                diff = hoseiValue;
            }
            else if (diff > maxHoseiValue)
            {
                diff = maxHoseiValue;
            }

            // More posts than the average shortens the interval and fewer lengthens it; the step
            // is halved when it would carry the interval further from firstAverage. In the example
            // 10 > 5.83 and 5000 <= 5000, so diff becomes 50.
            if (statusResult.resultList.Count > (averageSpeed))
            {
                if (twitterInterval <= firstAverage)
                {
                    diff = diff / 2;
                }
            }
            else if (statusResult.resultList.Count < (averageSpeed))
            {
                if (twitterInterval > firstAverage)
                {
                    diff = diff / 2;
                }
            }

            // Example: 5000 - (int)((10 - 5.83) * 50) = 5000 - 208 = 4792.
            twitterInterval = twitterInterval - (int)((statusResult.resultList.Count - averageSpeed) * (diff));

            // Time left before the reset after this wait; average below spreads it over the
            // remaining requests, 895208 / 179 = 5001 in the example, which lies inside 3000 to
            // 7000, so 4792 stands.
            double shortTime = timeToReset.TotalMilliseconds - twitterInterval;

            if (statusResult.RemainCount > 0)
            {
                int average = (int)(shortTime / statusResult.RemainCount);
                if (average > maxInterval)
                {
                    twitterInterval = (int)(timeToReset.TotalMilliseconds - (maxInterval * statusResult.RemainCount));
                }
                else if (average < minInterval)
                {
                    twitterInterval = (int)(timeToReset.TotalMilliseconds - (minInterval * statusResult.RemainCount));
                }

                if (twitterInterval > maxInterval)
                {
                    twitterInterval = maxInterval;
                }
                else if (twitterInterval < minInterval)
                {
                    twitterInterval = minInterval;
                }
            }
            else if (statusResult.RemainCount == 0)
            {
                // With no requests left the worker waits until the reset time and clears its
                // statistics, so the next request counts as the first again. If the reset time has
                // already passed, the interval is zero or negative and run does not wait.
                twitterInterval = (int)timeToReset.TotalMilliseconds;
                tweetTotalCount = 0;
                requestCount = 0;
                firstAverage = 0;
            }
        }

        /// <summary>
        /// オプションをリセットします
        /// </summary>
        /// <param name="optionInfo">オプション情報</param>
        public void resetOption(OptionInfo optionInfo)
        {
            // Swaps in new options and tokens and forces a new credential fetch but keeps the
            // current twitterLib; consumer key settings take effect only through
            // changeTwitterSetup.
            this.optionInfo = optionInfo;
            accessToken = optionInfo.twitter.accessToken;
            accessTokenSecret = optionInfo.twitter.accessTokenSecret;
            twitterAccount = null;
        }

        public void changeTwitterSetup() {
            accessToken = optionInfo.twitter.accessToken;
            accessTokenSecret = optionInfo.twitter.accessTokenSecret;
            twitterAccount = null;
            // Uses the consumer key and secret from the options when isMyTwitter is set, otherwise
            // the fixed pair given here.
            if (optionInfo.twitter.isMyTwitter)
            {
                twitterLib = new Quarivex.lib.twitter.TwitterLib(optionInfo.twitter.consumerKey, optionInfo.twitter.consumerSecret);
            } else {
                twitterLib = new Quarivex.lib.twitter.TwitterLib("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET");
            }
            isTwitterChange = false;
        }

        /// <summary>
        /// Only stores the options and raises the flag; run applies the new settings at the start
        /// of its next pass.
        /// </summary>
        public void modifyTwitterSetup(OptionInfo optionInfo) {
            this.optionInfo = optionInfo;
            isTwitterChange = true;
        }

    }
}
