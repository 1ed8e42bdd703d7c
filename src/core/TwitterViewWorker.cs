/*
 * Turns Twitter search results into on-screen comments for one live item. Other threads queue
 * results through addComment or addStatusResult; run waits until startTime, then on each 150 ms
 * pass takes one queued result, keeps the posts matching the item's hashtag words, builds
 * TwitterComment objects and runs them through the NG and penalty checks. Accepted comments go
 * into commentList and graphViewCommentList, are initialized on the UI thread through
 * transForm.Invoke, and are fed to the comment list box in batches of five. statusResultList is
 * shared under its own lock, while commentList and viewList are guarded by viewList's lock.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using DalvoDex.overlay.data;

using Quarivex.lib.twitter;

namespace DalvoDex.overlay.core
{
    public class TwitterViewWorker : RealiveViewWorker
    {

        public delegate void TwitterDelegate();

        /// <summary>
        /// ツイ?トリストリスト
        /// </summary>
        private List<TwitterStatusResult> statusResultList;

        private const int hoseiValue = 100;
        private const int maxHoseiValue = 500;
        private const int averageCount = 5;

        private const int worker_interval = 500;

        /// <summary>
        /// ツイ?ト?の実?配?を、最初の時?に生わせる
        /// </summary>
        /// <param name="realiveHistory"></param>
        /// <param name="transForm"></param>
        /// <param name="iniFileInfo"></param>
        public TwitterViewWorker(RealiveHistory realiveHistory, TransForm transForm, IniFileInfo iniFileInfo)
            : base(realiveHistory, transForm, iniFileInfo)
        {
            statusResultList = new List<TwitterStatusResult>();
        }

        /// <summary>
        /// 実?配?スレ?
        /// </summary>
        public override void run()
        {
            List<RealiveComment> initList;
            TwitterComment comment;
            TwitterStatusResult statusResult = null;

            // Ad setup is tried once before the wait and, if it threw, once more after startTime;
            // failures are ignored.
            bool isAdsenseSet = false;
            try
            {
                setAdsenseWorker();
                isAdsenseSet = true;
            }
            catch {
            }

            //放送前の場合、スレ?ドがとま?ない。
            while (startTime > DateTime.Now && !TerminateFlg)
            {
                lock (statusResultList)
                {
                    if (statusResultList.Count > 0)
                    {
                        statusResultList.Clear();
                    }
                }
                System.Threading.Thread.Sleep(1000);
            }

            try
            {
                if (!isAdsenseSet)
                {
                    setAdsenseWorker();
                    isAdsenseSet = true;
                }
            }
            catch
            {
            }

            while (!this.TerminateFlg)
            {
                try
                {
                    List<TwitterComment> twList = new List<TwitterComment>();

                    initList = new List<RealiveComment>();

                    TwitterStatusResult queued = null;
                    // Only one queued result is processed per 150 ms pass. Results are taken
                    // oldest first, off the list under its lock, since addStatusResult runs on
                    // another thread. The result is removed before it is parsed, so one that
                    // fails to parse is dropped and the later ones go on.
                    lock (statusResultList)
                    {
                        if (statusResultList.Count > 0)
                        {
                            queued = statusResultList[0];
                            statusResultList.RemoveAt(0);
                        }
                    }
                    if (queued != null)
                    {
                        statusResult = analyzedJsonData(queued);

                        foreach (TwitterStatus status in statusResult.resultList)
                        {
                            try
                            {

                                // Posts created before startTime are skipped without building a
                                // comment.
                                if (startTime <= status.CreateDate)
                                {
                                    comment = new TwitterComment(status, optionInfo, transForm);

                                    // A post caught by ngCheckTwitter is flagged and still passed
                                    // to the penalty check, whose answer is ignored; one that
                                    // passes it but is caught by the penalty check is flagged too.
                                    // Flagged comments are added to no list.
                                    if (!DalvoDex.overlay.utils.NGUtils.ngCheckTwitter(realiveHistory, status))
                                    {
                                        if (!penaltyList.checkCommentNGCheck(comment))
                                        {
                                            initList.Add(comment);
                                            // The drawing thread takes from commentList under viewList's lock.
                                            lock (viewList)
                                            {
                                                commentList.Add(comment);
                                            }
                                            graphViewCommentList.Add(comment);
                                            // Inserting at the front puts twList in reverse order
                                            // of the result's posts.
                                            twList.Insert(0, comment);
                                        }
                                        else
                                        {
                                            comment.NGFlag = true;
                                        }
                                    } else {
                                        comment.NGFlag = true;
                                        penaltyList.checkCommentNGCheck(comment);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            if (TerminateFlg)
                            {
                                break;
                            }

                        }

                        {
                            List<RealiveComment> cList = initList;
                            // Invoke waits for the UI thread, so every accepted comment is
                            // initialized before the list box step; each init failure is caught
                            // alone so the rest still get initialized.
                            transForm.Invoke(new TwitterDelegate(delegate()
                            {
                                for (int i = 0; i < cList.Count; i++)
                                {
                                    RealiveComment realiveComment = cList[i];
                                    if (!realiveComment.isInit)
                                    {
                                        try
                                        {
                                            realiveComment.init();
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                cList = null;
                            }));
                        }

                    }
                    // Called on every pass, even when no result was queued.
                    penaltyList.limitReset();

                    if (commentListBox != null)
                    {

                        // Sends twList in slices of five per Invoke: 12 comments give slices 0 to
                        // 4, 5 to 9 and 10 to 11; 10 give a third, empty slice; 0 gives one empty
                        // call. Because Invoke blocks until the delegate has run, the captured i
                        // still holds this slice's value.
                        for (int i = 0; i < (twList.Count / 5) + 1; i++)
                        {
                            transForm.Invoke(new TwitterDelegate(delegate()
                            {
                                for (int j = i * 5; j < ((i * 5) + 5) && j < twList.Count; j++)
                                {
                                    TwitterComment boxComment = twList[j];
                                    // While the box is paused or hidden, comments go to
                                    // commentStack, dropping its entry 0 first when at
                                    // CommentListboxLimit; otherwise the shown list drops its last
                                    // entry at the limit before the add.
                                    if (commentListBox.IsCommentPause || (!commentListBox.Visible))
                                    {
                                        //停止時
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
                    if (TerminateFlg) { break; }
                }
                catch (Exception)
                {
                }

                // The pause also follows a caught exception, so a failing pass does not spin.
                System.Threading.Thread.Sleep(150);
            }
        }
        public override bool before()
        {
            return true;
        }

        /// <summary>
        /// 表示スピードから表示タイミング?ミリ?を求める。
        /// </summary>
        /// <param name="realiveComment"></param>
        /// <returns></returns>
        public override DateTime getLiveDate(RealiveComment realiveComment)
        {
            DateTime viewDate = realiveComment.commentDate;


            // A comment dated before viewTime is placed relative to viewTime instead, moved back
            // by 8/300 of the gap from commentDate to createDate: a 30000 ms gap gives viewTime
            // minus 800 ms. Later comments keep their own commentDate.
            if (realiveComment.commentDate < viewTime)
            {

                TimeSpan ts = realiveComment.createDate - realiveComment.commentDate;

                double offsetMs = (-(ts.TotalMilliseconds)) * 8 / 300;

                viewDate = viewTime.AddMilliseconds(offsetMs);
            }

            return viewDate;

        }


        /// <summary>
        /// ?告?ラ?の作成
        /// </summary>
        private void setAdsenseWorker()
        {
            // Does nothing when no ad worker is set.
            if (adsenseWorker == null)
            {
                return;
            }


            // Search words are the item name, the category name if there is one, and each
            // space-separated piece of the hashtag, empty pieces included.
            List<String> words = new List<string>();
            words.Add(realiveHistory.realiveInfo.RealiveName);
            if (realiveHistory.category != null)
            {
                words.Add(realiveHistory.category.categoryName);
            }
            {
                //複数のキーワ?ドの場合、空白で分けて?く
                String[] ws = realiveHistory.realiveInfo.liveMedia.HashTag.Split(' ');
                foreach (String w in ws)
                {
                    words.Add(w);
                }
            }
            if (words.Count == 0)
            {
                words.Add("twitter");
                words.Add("sns");
            }
            adsenseWorker.amazonSearchWithOverlay(words.ToArray());
        }

        /// <summary>
        /// 取??られたツイ?ト?のJsonデ?タから、TwitterStatus?クラ?に分解して、設定されてるハッシュタ?と合?するかチ?ク。
        /// </summary>
        /// <param name="statusResult"></param>
        public TwitterStatusResult analyzedJsonData(TwitterStatusResult statusResult)
        {

            List<TwitterStatus> resultList = new List<TwitterStatus>();

            // A post is kept if its text contains any hashtag word as a substring. Empty words,
            // from doubled or outer spaces, are dropped, since they would match every post.
            String[] hashtag = realiveHistory.realiveInfo.liveMedia.HashTag.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            //取??られたツイ?ト?の情報の?データを更新する。
            TwitterStatusResult resultData = new TwitterStatusResult();
            // The rate-limit figures pass through unchanged, so receivers see the same RemainCount
            // and ResetTime.
            resultData.RemainCount = statusResult.RemainCount;
            resultData.ResetTime = statusResult.ResetTime;

            System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();

            Dictionary<String, Object> jsonTopDic = ser.Deserialize<Dictionary<String, Object>>(statusResult.jsonData);
            // A response without a statuses key throws out of this method, and run catches it.
            ArrayList jsonStatusList = (ArrayList)jsonTopDic["statuses"];

            for (int i = 0; i < jsonStatusList.Count; i++)
            {

                Dictionary<String, Object> jsonStatusDic = (Dictionary<string, object>)jsonStatusList[i];

                TwitterStatus status = new TwitterStatus(jsonStatusDic);

                bool isExist = false;

                foreach (String s in hashtag)
                {
                    // String.Contains is an ordinal, case-sensitive substring test, so with the
                    // words #foo and #bar a post with #foobar is kept and one with #FOO is not.
                    if (status.Text.Contains(s))
                    {
                        isExist = true;
                        break;
                    }
                }

                if (isExist)
                {
                    resultList.Add(status);
                } else {
                    //不要データとして、元データから削除
                    jsonStatusList.Remove(jsonStatusDic);
                    i--;
                }

            }

            resultData.jsonData = ser.Serialize(jsonTopDic);
            resultData.resultList = resultList;
            return resultData;
        }


        /// <summary>
        /// ツイ?トリストを追加
        /// </summary>
        /// <param name="statusResult">追加するツイ?トリスト</param>
        public void addStatusResult(TwitterStatusResult statusResult)
        {
            // Results arriving before startTime are dropped; the lock is the one run uses to take
            // results off the list.
            if (startTime <= DateTime.Now)
            {
                lock (statusResultList)
                {
                    statusResultList.Add(statusResult);
                }
            }
        }

        /// <summary>
        /// NG情報のリセット
        /// </summary>
        public override void NGReset() {
            // The drawing thread changes viewList under its lock.
            lock (viewList)
            {
                // Flags are recomputed from ngCheckTwitter alone, so a flag set by the penalty
                // check is cleared. The cast expects every comment in viewList to be a
                // TwitterComment.
                foreach (RealiveComment comment in viewList)
                {
                    comment.NGFlag = false;
                    TwitterComment tComment = (TwitterComment)comment;
                    if (DalvoDex.overlay.utils.NGUtils.ngCheckTwitter(realiveHistory, tComment.status))
                    {
                        comment.NGFlag = true;
                    }
                    else
                    {
                        comment.NGFlag = false;
                    }
                }
            }
        }

        /// <summary>
        /// コメント情報の追加
        /// </summary>
        /// <param name="message">メッセージ</param>
        public override void addComment(DalvoDex.overlay.message.ReceiveCommentMessage message) {
            // Messages without a search result are ignored.
            if (message.statusResult != null)
            {
                addStatusResult(message.statusResult);
            }
        }
    }
}
