/*
 * Builds a rotating text advertisement from two sources and shows it in a link label. A background
 * thread started by init() posts the current date and hour to a server and replaces the shared
 * schedule list whenever the hour changes. The amazonSearch methods fill a second list from
 * amazonLib.searchAdvertise, after splitting keywords into search words and dropping items whose
 * titles contain blocked words. select() picks between the two lists in proportion to their sizes,
 * and TCAdsenseControl calls it on a timer, showing the pick's content and opening its URL when
 * clicked. lockObj guards both lists across the worker thread and the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

using Quarivex.lib.amazon;

namespace DalvoDex.share.advertise
{

    /// <summary>
    /// 広告の読み込み
    /// </summary>
    public class AdsenseWorker
    {
        /// <summary>
        /// リクエストURL
        /// </summary>
        private const string json_url = "http://adserver.example/tclist.php";

        /// <summary>
        /// XML source read by initOverlay(); the inner text of each keyword element becomes an
        /// overlay keyword.
        /// </summary>
        private const string overlay_keywords_url = "http://adserver.example/keywords.xml";

        /// <summary>
        /// Substrings cut out of every kept item title by clearNgWords, in array order, before the
        /// title is trimmed.
        /// </summary>
        private string[] except_urlstr = { "【Amazon.co.jp限定】", "Amazon.co.jp", "amazon.co.jp" };

        /// <summary>
        /// Blocked words: a keyword or item title whose lowercased text contains any entry is
        /// dropped.
        /// </summary>
        private string[] ng_item_words = { "sex", "セックス", "18禁", "オナニー", "クンニ", "まんこ", "マンコ", "レイプ", "ちんこ", "チンコ", "すけべ", "スケベ", "中出し", "生ハメ" };

        /// <summary>
        /// 文字列分解ワード
        /// </summary>
        private const string regex_splitstr = "[\\s_#\\.,&\\n\\r～']+";
        /// <summary>
        /// Removes every run of 第 followed by digits or dots and then 話 or 回, and also every single
        /// digit, from a keyword before it is used as a search word.
        /// </summary>
        private const string regex_exceptstr = "(第[\\d\\.]*(話|回)|\\d)+";

        /// <summary>
        /// ロックオブジェクト
        /// </summary>
        private object lockObj;

        /// <summary>
        /// JsonOBJ
        /// </summary>
        private JsonAdsenseList jsonObj;

        /// <summary>
        /// スレッド
        /// </summary>
        private System.Threading.Thread jsonThread;

        /// <summary>
        /// 終了
        /// </summary>
        private bool bTerminated;

        /// <summary>
        /// アマゾンリスト
        /// </summary>
        private List<TCAmazonInfo> amazonList;

        /// <summary>
        /// Search backend behind every amazonSearch variant; only its searchAdvertise results are
        /// used here.
        /// </summary>
        private AmazonLib amazonLib;

        /// <summary>
        /// Keywords loaded by initOverlay(), matched inside search words by
        /// amazonSearchWithOverlay; null until initOverlay() runs.
        /// </summary>
        private List<string> overlayKeywordList;

        /// <summary>
        /// Pool for the random fallback in amazonSearchWithOverlay; a keyword is removed when
        /// picked, and the pool is refilled from overlayKeywordList once it is empty.
        /// </summary>
        private List<string> randomKeywordList;

        /// <summary>
        /// Every keyword already passed to amazonSearchAddItem by the overlay path; nothing in this
        /// class removes entries, so a keyword is searched through that path at most once per
        /// instance.
        /// </summary>
        private List<string> amazonKeywordList;

        /// <summary>
        /// 文字列分解
        /// </summary>
        private Regex regSplitter;
        /// <summary>
        /// Built from regex_exceptstr; shared by both analyzeKeyword steps.
        /// </summary>
        private Regex regExcept;

        /// <summary>
        /// JsonObject取得
        /// </summary>
        public JsonAdsenseList JsonObject
        {
            get
            {
                JsonAdsenseList obj = null;
                // Taking the lock means a reader waits while the worker thread is inside getJson,
                // so it gets either the old or the newly installed list.
                lock (lockObj)
                {
                    obj = jsonObj;
                }
                return obj;
            }
        }


        public AdsenseWorker()
        {
            lockObj = new object();
            amazonLib = new AmazonLib();
            amazonList = new List<TCAmazonInfo>();

            regSplitter = new Regex(regex_splitstr);
            regExcept = new Regex(regex_exceptstr);
            amazonKeywordList = new List<string>();
        }

        /// <summary>
        /// スレッド初期化
        /// </summary>
        public void init()
        {
            bTerminated = false;
            // run() loops on this thread until end() sets bTerminated; calling init() twice would
            // start a second loop that only the last stored thread handle tracks.
            jsonThread = new System.Threading.Thread(run);
            jsonThread.Start();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void initOverlay()
        {
            // Fills both keyword lists from the same XML, so the random pool starts as a copy of
            // the overlay list; any failure is swallowed and leaves whatever was read so far.
            WebResponse response = null;
            overlayKeywordList = new List<string>();
            randomKeywordList = new List<string>();
            try
            {
                WebRequest req = WebRequest.Create(overlay_keywords_url);
                response = req.GetResponse();

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(response.GetResponseStream());

                System.Xml.XmlNodeList elements = doc.GetElementsByTagName("keyword");
                foreach (System.Xml.XmlNode node in elements )
                {
                    string keyword = node.InnerText;
                    overlayKeywordList.Add(keyword);
                    randomKeywordList.Add(keyword);
                }
               
            }
            catch
            {
            }
            finally
            {
                if (response != null)
                {
                    try
                    {
                        response.Close();
                    }
                    catch { }
                }
            }

        }

        /// <summary>
        /// リンク選択
        /// </summary>
        /// <returns></returns>
        public TCScheduleInfo select()
        {
            TCScheduleInfo link = null;
            if (jsonObj != null)
            {
                lock (lockObj)
                {
                    // The chance of an Amazon item equals its share of all entries, e.g. 3 Amazon
                    // items and 7 schedule entries give 3 in 10; a second draw then picks
                    // uniformly among the Amazon items.
                    int totalCount = amazonList.Count + jsonObj.scheduleList.Count;
                    Random random = new Random();
                    int index = random.Next(totalCount);
                    if (index < amazonList.Count)
                    {
                        index = random.Next(amazonList.Count);
                        link = amazonList[index];
                    }
                    else
                    {
                        // With both lists empty, totalCount is 0, Random.Next(0) returns 0, and
                        // this branch runs; jsonObj.select() then returns null for its empty list.
                        link = jsonObj.select();
                    }
                }
            }
            return link;
        }

        /// <summary>
        /// Json取得
        /// </summary>
        /// <param name="dateStr"></param>
        /// <param name="time"></param>
        private void getJson(string dateStr, int time)
        {
            Stream stream = null;

            try
            {
                StringBuilder sb = new StringBuilder();
                // The form body is appId (empty), the date in yyyy/MM/dd form URL-encoded as
                // UTF-8, and the hour as 0 to 23.
                sb.Append("appId=").Append("").Append("&");
                sb.Append("date=").Append(HttpUtility.UrlEncode(dateStr, System.Text.Encoding.GetEncoding("UTF-8"))).Append("&");
                sb.Append("hour=").Append(time);

                byte[] data = System.Text.Encoding.ASCII.GetBytes(sb.ToString());

                WebRequest req = WebRequest.Create(json_url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;

                using (Stream newStream = req.GetRequestStream())
                {
                    newStream.Write(data, 0, data.Length);
                }

                // Any network or parse exception is not caught here and propagates to run(), which
                // schedules a retry.
                WebResponse response = req.GetResponse();
                stream = response.GetResponseStream();

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(JsonAdsenseList));
                // Only a success response replaces the previous schedule, once its counts are set.
                JsonAdsenseList received = (JsonAdsenseList)serializer.ReadObject(stream);
                // Leaves jsonObj unchanged on any other status, so the last good schedule keeps
                // being served.
                if (received != null && received.status.Equals("success"))
                {
                    received.init();
                    jsonObj = received;
                }
            }
            finally
            {
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// スレッド処理
        /// </summary>
        public void run()
        {
            string dateStr = null;
            int time = -1;
            while (!bTerminated)
            {
                try
                {
                    DateTime dt = DateTime.Now;
                    // Fetches on the first pass and then only when the clock hour changes, so the
                    // schedule is requested at most once per hour unless a fetch fails.
                    if (time == -1 || (time != dt.Hour))
                    {
                        dateStr = dt.ToString("yyyy/MM/dd");
                        time = dt.Hour;
                        lock (lockObj)
                        {
                            // Held across the whole request so select() and amazonSearch callers
                            // block until the new list is installed.
                            getJson(dateStr, time);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // 取得に失敗した場合は次のループで再取得する
                    time = -1;
                }

                //60秒待つ
                for (int i = 0; i < 60; i++)
                {
                    // Sleeping in one-second steps lets end() stop the thread within about a
                    // second rather than waiting out the full minute.
                    System.Threading.Thread.Sleep(1000);
                    Application.DoEvents();
                    if (bTerminated)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 終了
        /// </summary>
        public void end()
        {
            // Returns at once if init() never ran; otherwise blocks the caller, pumping messages,
            // until run() exits.
            if (jsonThread == null) return;

            bTerminated = true;
            while (jsonThread.IsAlive)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Amazon検索
        /// </summary>
        public void amazonSearch()
        {
            // Passes null keywords; the Amazon list is cleared and rebuilt even when the result is
            // empty.
            List<AmazonItemInfo> list = amazonLib.searchAdvertise(null);
            lock (lockObj)
            {
                amazonList.Clear();
                foreach (AmazonItemInfo itemInfo in list)
                {
                    // clearNgWords returns true for a blocked title; for kept items it also
                    // rewrites the title before it is copied into TCAmazonInfo.
                    if (clearNgWords(itemInfo))
                    {
                        continue;
                    }

                    TCAmazonInfo adver = new TCAmazonInfo(itemInfo);
                    amazonList.Add(adver);
                }
            }
        }

        /// <summary>
        /// アマゾン検索
        /// </summary>
        /// <param name="keywords"></param>
        public void amazonSearch(string[] keywords)
        {
            string[] searchWords = analyzeKeywords(keywords);

            List<AmazonItemInfo> list = amazonLib.searchAdvertise(searchWords);
            // An empty result keeps the previous Amazon list, unlike the keyword-less overload,
            // which clears it.
            if (list.Count == 0)
            {
            }
            else
            {
                lock (lockObj)
                {
                    amazonList.Clear();
                    foreach (AmazonItemInfo itemInfo in list)
                    {
                        if (clearNgWords(itemInfo))
                        {
                            continue;
                        }

                        TCAmazonInfo adver = new TCAmazonInfo(itemInfo);
                        amazonList.Add(adver);
                    }
                }
            }
        }

        /// <summary>
        /// キーワード解析
        /// </summary>
        /// <param name="keywords"></param>
        /// <returns></returns>
        private string[] analyzeKeywords(string[] keywords)
        {
            List<string> keywordList = new List<string>();

            foreach (string keyword in keywords)
            {
                // Null and blank entries are skipped; the resulting search words from all keywords
                // share one list, so duplicates across keywords are dropped.
                if (keyword != null && keyword.Trim().Length > 0)
                {
                    analyzeKeyword(keyword, keywordList);
                }
            }

            return keywordList.ToArray();
        }

        /// <summary>
        /// キーワード解析
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        private string[] analyzeKeyword(string keyword)
        {
            // Single-keyword form of analyzeKeywords; a null or blank keyword yields an empty
            // array.
            List<string> keywordList = new List<string>();

            if (keyword != null && keyword.Trim().Length > 0)
            {
                analyzeKeyword(keyword, keywordList);
            }
            return keywordList.ToArray();
        }

        /// <param name="keyword"></param>
        /// <param name="keywordList"></param>
        private void analyzeKeyword(string keyword, List<string> keywordList)
        {
            // Step one keeps the whole keyword minus episode markers and digits, untrimmed; step
            // two adds each separator-split piece cleaned the same way. Example: "Foo_Bar 第12話"
            // yields "Foo_Bar " first, then "Foo" and "Bar" from the split, while "第12話" becomes
            // empty and is skipped, giving the list Bar, Foo, Foo_Bar .
            string word = regExcept.Replace(keyword, "");
            if (word.Length > 0)
            {
                bool is_ngItem = false;
                foreach (string ngStr in ng_item_words)
                {
                    // Only the word is lowercased, so an entry matches only where its own form
                    // equals the lowercased text.
                    string lowerStr = word.ToLower();
                    int index = lowerStr.IndexOf(ngStr);
                    if (index != -1)
                    {
                        is_ngItem = true;
                        break;
                    }
                }
                if (!is_ngItem)
                {
                    if (!keywordList.Contains(word))
                    {
                        if (keywordList.Count == 0)
                        {
                            keywordList.Add(word);
                        }
                        else
                        {
                            // Each new word goes to the front, so later and shorter pieces end up
                            // ahead of the whole keyword in the search words.
                            keywordList.Insert(0, word);
                        }
                    }
                }
            }

            // Splits the original keyword, not the cleaned word, on runs of whitespace,
            // underscore, #, dot, comma, &, ～ and apostrophe.
            string[] pieces = regSplitter.Split(keyword);
            foreach (string piece in pieces)
            {
                if (piece != null && piece.Trim().Length > 0)
                {
                    word = piece.Trim();
                    word = regExcept.Replace(word, "");

                    if (word.Length > 0)
                    {
                        if (!keywordList.Contains(word))
                        {
                            bool is_ngItem = false;
                            foreach (string ngStr in ng_item_words)
                            {
                                string lowerStr = word.ToLower();
                                int index = lowerStr.IndexOf(ngStr);
                                if (index != -1)
                                {
                                    is_ngItem = true;
                                    break;
                                }
                            }
                            if (!is_ngItem)
                            {
                                if (keywordList.Count == 0)
                                {
                                    keywordList.Add(word);
                                }
                                else
                                {
                                    keywordList.Insert(0, word);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NGワード除去
        /// </summary>
        /// <param name="itemInfo"></param>
        /// <returns></returns>
        private bool clearNgWords(AmazonItemInfo itemInfo)
        {
            // Returns true when the title contains a blocked word; a rejected item's title is left
            // unchanged.
            bool ret = false;
            foreach (string ngStr in ng_item_words)
            {
                string lowerStr = itemInfo.Title.ToLower();
                int index = lowerStr.IndexOf(ngStr);
                if (index != -1)
                {
                    ret = true;
                    break;
                }
            }
            if (!ret)
            {
                // Kept titles lose each listed substring and then surrounding spaces, which
                // changes the passed item itself.
                for( int i = 0; i < except_urlstr.Length; ++i ) {
                   itemInfo.Title = itemInfo.Title.Replace(except_urlstr[i], "");
                }
                itemInfo.Title = itemInfo.Title.Trim();
            }
            return ret;
        }

        /// <summary>
        /// アマゾン検索(オーバーレイ)
        /// </summary>
        /// <param name="searchWords"></param>
        public void amazonSearchWithOverlay(string[] searchWords)
        {
            List<string> searchWordsList = new List<string>();
            // Copies the input because matched search words are cut apart and replaced in this
            // list; initOverlay() must have run, as the loop reads overlayKeywordList.
            searchWordsList.AddRange(searchWords);

            List<string> outputKeywordList = new List<string>();

            foreach (string keyword in overlayKeywordList)
            {
                for (int i = 0; i < searchWordsList.Count; ++i)
                {
                    string searchWord = searchWordsList[i];
                    string lowerStr = searchWord.ToLower();
                    int index = lowerStr.IndexOf(keyword);
                    // A keyword already searched through this path is ignored, even when found
                    // again in a later search word.
                    if (index != -1 && !amazonKeywordList.Contains(keyword))
                    {
                        if (!outputKeywordList.Contains(keyword))
                        {
                            outputKeywordList.Add(keyword);
                            amazonKeywordList.Add(keyword);
                        }
                        // Example: overlay keyword "abc" in "xxabcyy" gives before "xx" and after
                        // "yy"; the list becomes xx, yy, and output gets "abc".
                        string before = searchWord.Substring(0, index);
                        string after = searchWord.Substring(index + keyword.Length);
                        // Pieces of one character or less are discarded, and the matched word is
                        // blanked rather than kept whole.
                        if (before.Length > 1)
                        {
                            searchWordsList[i] = before;
                        }
                        else
                        {
                            // 残りが1文字以下でも元のワードは検索しない
                            searchWordsList[i] = "";
                        }
                        if (after.Length > 1)
                        {
                            // The remainder is placed right after the current slot so it is
                            // examined next by the same keyword.
                            if (i == searchWordsList.Count - 1)
                            {
                                searchWordsList.Add(after);
                            }
                            else
                            {
                                searchWordsList.Insert(i + 1, after);
                            }
                        }
                        if (before.Length > 1)
                        {
                            // Revisits the shortened slot so a second occurrence in the remaining
                            // prefix is checked; after the first match the keyword is in
                            // amazonKeywordList, so only other overlay keywords on later passes
                            // can cut it further.
                            --i;
                        }
                    }
                }
            }
            // Leftover pieces longer than one character become search words too, unless already
            // searched through this path.
            foreach (string keyword in searchWordsList)
            {
                if (keyword.Length > 1)
                {
                    if (!amazonKeywordList.Contains(keyword))
                    {
                        if (!outputKeywordList.Contains(keyword))
                        {
                            outputKeywordList.Add(keyword);
                            amazonKeywordList.Add(keyword);
                        }
                    }
                }
            }

            // With no new words, one random overlay keyword is used instead; if that pick was
            // already searched, nothing is searched and it stays in the pool.
            if (outputKeywordList.Count == 0)
            {
                if (randomKeywordList.Count == 0)
                {
                    randomKeywordList.AddRange(overlayKeywordList);
                }

                if (randomKeywordList.Count > 0)
                {
                    Random random = new Random();
                    int index = random.Next(randomKeywordList.Count);
                    string randomKeyword = randomKeywordList[index];

                    if (!amazonKeywordList.Contains(randomKeyword))
                    {
                        randomKeywordList.RemoveAt(index);
                        outputKeywordList.Add(randomKeyword);
                        amazonKeywordList.Add(randomKeyword);
                    }
                }
            }

            if (outputKeywordList.Count > 0)
            {
                // Searches with the overlay keywords first, then the leftover pieces, each
                // expanded again by analyzeKeywords.
                amazonSearchAddItem(outputKeywordList.ToArray());
            }
        }

        /// <summary>
        /// アマゾン検索(List更新有り版)
        /// </summary>
        /// <param name="keywords"></param>
        public void amazonSearchAddItem(string[] keywords)
        {
            string[] searchWords = analyzeKeywords(keywords);

            // Appends to the existing Amazon list without clearing it, so repeated calls grow the
            // pool that select() draws from.
            List<AmazonItemInfo> list = amazonLib.searchAdvertise(searchWords);
            if (list.Count == 0)
            {
            }
            else
            {
                lock (lockObj)
                {
                    foreach (AmazonItemInfo itemInfo in list)
                    {
                        if (clearNgWords(itemInfo))
                        {
                            continue;
                        }
                        TCAmazonInfo adver = new TCAmazonInfo(itemInfo);
                        amazonList.Add(adver);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Json
    /// </summary>
    [DataContract]
    public class JsonAdsenseList
    {
        #region 公開プロパティ
        /// <summary>
        /// ステータス
        /// </summary>
        [DataMember]
        public string status { get; set; }

        /// <summary>
        /// スケジュールリスト
        /// </summary>
        [DataMember]
        public List<TCScheduleInfo> scheduleList { get; set; }
        #endregion

        #region 非公開プロパティ
        /// <summary>
        /// 選択カウントリスト
        /// </summary>
        public List<int> countList;
        #endregion

        public JsonAdsenseList()
        {
            // Starts empty so a default-constructed or deserialized object without the member
            // still has a list to count.
            scheduleList = new List<TCScheduleInfo>();
        }

        public void init()
        {
            // Must run before select(), which indexes countList by schedule position; getJson
            // calls it before installing the list.
            countList = new List<int>();
            for (int i = 0; i < scheduleList.Count; ++i)
            {
                countList.Add(0);
            }
        }

        /// <summary>
        /// Prefers entries never returned yet; once every entry has been returned at least once,
        /// picks uniformly among all of them.
        /// </summary>
        public TCScheduleInfo select()
        {
            bool has_unshown = false;
            if (scheduleList.Count == 0) return null;

            // Example: counts 1, 0, 2 mean the draw repeats until it lands on index 1.
            for (int i = 0; i < scheduleList.Count; ++i)
            {
                if (countList[i] == 0)
                {
                    has_unshown = true;
                    break;
                }
            }

            Random random = new Random();
            int index = random.Next(scheduleList.Count);
            if (has_unshown)
            {
                // Terminates because has_unshown guarantees at least one index with a zero count.
                while (countList[index] != 0)
                {
                    index = random.Next(scheduleList.Count);
                }
            }
            // Counts only grow, so after a full round every entry is eligible again with equal
            // chance.
            ++countList[index];
            return scheduleList[index];
        }

    }

    /// <summary>
    /// One advertisement entry; content is the text shown in the link label and url is what a click
    /// opens.
    /// </summary>
    [DataContract]
    public class TCScheduleInfo
    {
        /// <summary>
        /// タイトル
        /// </summary>
        [DataMember]
        public string title { get; set; }

        /// <summary>
        /// リンク
        /// </summary>
        [DataMember]
        public string url { get; set; }

        /// <summary>
        /// 表示文字列
        /// </summary>
        [DataMember]
        public string content { get; set; }

    }

    /// <summary>
    /// Adapts a search result into an advertisement entry so select() can return either source
    /// through one type.
    /// </summary>
    public class TCAmazonInfo : TCScheduleInfo
    {
        private AmazonItemInfo amazonItemInfo;

        public TCAmazonInfo( AmazonItemInfo amazonItemInfo )
        {
            this.amazonItemInfo = amazonItemInfo;

            // title and content both take the item title, already stripped by clearNgWords.
            this.title = amazonItemInfo.Title;
            this.url = amazonItemInfo.DetailPageUrl;
            this.content = amazonItemInfo.Title;
        }
    }


    #region Adsense表示コントロール
    /// <summary>
    /// 広告表示コントロール
    /// </summary>
    public class TCAdsenseControl : UserControl
    {
        /// <summary>
        /// ベースURL
        /// </summary>
        private const string base_url = "http://adserver.example/tcview.html";

        /// <summary>
        /// IEエラー
        /// </summary>
        private const string ie_error = @"/navcancl.htm";

        /// <summary>
        /// リンク情報
        /// </summary>
        private TCScheduleInfo currentScheduleInfo;

        /// <summary>
        /// Drives rotation: 10 seconds after init(), then 60 seconds after a shown ad or 10 seconds
        /// after an empty pick.
        /// </summary>
        private System.Windows.Forms.Timer adTimer;

        /// <summary>
        /// Shows currentScheduleInfo.content; its LinkClicked handler opens the entry's URL.
        /// </summary>
        private System.Windows.Forms.LinkLabel linkAdsense;

        /// <summary>
        /// アドワーカー
        /// </summary>
        public AdsenseWorker adsenseWorker { get; set; }

        /// <summary>
        /// コンポーネント
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// コンストラクト
        /// </summary>
        public TCAdsenseControl()
        {
            InitializeComponent();
            // The worker must be assigned before ticks can show anything; while it is null every
            // tick finds nothing and retries in 10 seconds.
            this.adsenseWorker = null;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void init()
        {
            linkAdsense.Text = "";
            currentScheduleInfo = null;
            adTimer.Interval = 10000;
            adTimer.Enabled = true;
        }

        /// <summary>
        /// タイマーイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void adTimer_Tick(object sender, EventArgs e)
        {
            TCScheduleInfo selected = null;
            // Disabled during the handler so the DoEvents call below cannot run another Tick
            // before this one finishes.
            adTimer.Enabled = false;
            // The label is cleared before selection, so an empty pick leaves a blank ad rather
            // than the previous one.
            linkAdsense.Text = "";
            currentScheduleInfo = null;
            Application.DoEvents();
            if (adsenseWorker != null)
            {
                selected = adsenseWorker.select();
            }
            if (selected != null)
            {
                currentScheduleInfo = selected;
                linkAdsense.Text = currentScheduleInfo.content;
                adTimer.Interval = 60 * 1000;
            }
            else
            {
                adTimer.Interval = 10000;
            }
            adTimer.Enabled = true;
        }

        /// <summary>
        /// 閉じる
        /// </summary>
        public void close()
        {
            // Stops rotation only; the worker thread is stopped separately through
            // AdsenseWorker.end().
            this.adTimer.Enabled = false;
        }

        /// <summary>
        /// リンクが選択された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void linkAdsense_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            if (currentScheduleInfo != null)
            {
                Uri uri;
                // Only absolute http or https URLs are handed to the shell; other schemes or
                // malformed strings do nothing.
                if (Uri.TryCreate(this.currentScheduleInfo.url, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(uri.AbsoluteUri);
                }
            }
        }

        /// <summary>
        /// 開放
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.adTimer = new System.Windows.Forms.Timer(this.components);
            this.linkAdsense = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            //
            // adTimer
            //
            this.adTimer.Interval = 60000;

            this.adTimer.Tick += new System.EventHandler(this.adTimer_Tick);
            //
            // linkAdsense
            //
            this.linkAdsense.Location = new System.Drawing.Point(0, 0);
            this.linkAdsense.TabIndex = 0;
            this.linkAdsense.Dock = System.Windows.Forms.DockStyle.Fill;
            this.linkAdsense.BackColor = System.Drawing.Color.FromArgb(13, 13, 13);
            this.linkAdsense.Font = new System.Drawing.Font("MS UI Gothic", 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.linkAdsense.LinkColor = System.Drawing.Color.Red;
            this.linkAdsense.DisabledLinkColor = System.Drawing.Color.Lime;
            this.linkAdsense.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linkAdsense.Name = "linkAdsense";
            this.linkAdsense.Size = new System.Drawing.Size(308, 59);
            this.linkAdsense.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.linkAdsense.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkAdsense_LinkClicked);
            //
            // Adsense
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            this.Controls.Add(this.linkAdsense);
            this.Name = "TCAdsenseControl";
            this.Size = new System.Drawing.Size(308, 59);
            this.ResumeLayout(false);

        }
        #endregion
    }
    #endregion
}
