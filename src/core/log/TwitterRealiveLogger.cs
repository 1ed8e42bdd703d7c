/*
 * Keeps Twitter search responses merged in memory and rewrites the whole file twitter_N.json, in a
 * folder under LiveCommentPath named by the history id, on each logWrite. Entries whose
 * search_metadata.query matches the base entry's are merged into it by appending their statuses,
 * while a different query starts the next file number with that entry as the new base. When the
 * written file passes LiveCommentFileSize megabytes the base is dropped, so the next entry starts
 * a new file. No file stays open between calls, and errors are swallowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Quarivex.lib.log;

using DalvoDex.overlay.data;

namespace DalvoDex.overlay.core.log
{
    /// <summary>
    /// ニ?動コ??『?-ン『?(youtubeに?合)
    /// </summary>
    public class TwitterRealiveLogger : Logger
    {
        /// <summary>
        /// オプション情報
        /// </summary>
        protected OptionInfo optionInfo;

        /// <summary>
        /// 番組情報
        /// </summary>
        private RealiveHistory realiveHistory;

        /// <summary>
        /// ログパスのベ?ス
        /// </summary>
        private string logDirectory;

        /// <summary>
        /// 現在のファイルINDEX番
        /// </summary>
        private int currentIndex = 1;

        /// <summary>
        /// 1つのファイルに2つの番組が追加されてい?ので、
        /// 最初にフ?イ?に書き込んだのかを制御
        /// </summary>
        private bool firstWrite;

        /// <summary>
        /// Twitterの検索?ードで書?ごむもの
        /// </summary>
        private String logQuery;

        /// <summary>
        /// ツイ?ト結果をDictionary?で保存して?く
        /// </summary>
        private Dictionary<String, Object> logDic;

        /// <summary>
        /// JSONライ?ラ?ブラリオブジ?ト
        /// </summary>
        private System.Web.Script.Serialization.JavaScriptSerializer jsSerializer;

        /// <summary>
        /// ログ?ァ?コンスト?ク?
        /// </summary>
        /// <param name="optionInfo">オプション情報</param>
        /// <param name="realiveHistory">番組情報</param>
        public TwitterRealiveLogger(OptionInfo optionInfo, RealiveHistory realiveHistory)
        {
            this.optionInfo = optionInfo;
            this.realiveHistory = realiveHistory;

            logDirectory = optionInfo.realive.LiveCommentPath + @"\" + realiveHistory.historyId;
            createLogDirectory();
            this.logDic = null;
            this.logQuery = null;

            jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            firstWrite = false;
        }



        /// <summary>
        /// ログ記?
        /// </summary>
        public override void logWrite(LoggerInfo loggerInfo) {

            StreamWriter sw = null;
            try {
                if (logDic == null)
                {
                    // The first entry, or the first after a size rollover, becomes the base, and
                    // its query is the one later entries are compared with.
                    logDic = jsSerializer.Deserialize<Dictionary<String, Object>>(loggerInfo.content);
                    Dictionary<String, Object> search_metaDic = (Dictionary<String, Object>)logDic["search_metadata"];
                    logQuery = (String)search_metaDic["query"];
                }
                else
                {

                    Dictionary<String, Object> dic = jsSerializer.Deserialize<Dictionary<String, Object>>(loggerInfo.content);
                    Dictionary<String, Object> search_metaDic = (Dictionary<String, Object>)dic["search_metadata"];
                    String searchQuery = (String)search_metaDic["query"];

                    // Queries must match as exact strings.
                    if (logQuery != null && logQuery.Equals(searchQuery))
                    {
                        //シリアライズ等で遅くしないために、ArrayList(要素の?辺りの処理が速い)を使?して添??理。
                        ArrayList logStatusList = (ArrayList)logDic["statuses"];
                        ArrayList statusList = (ArrayList)dic["statuses"];

                        for (int i = 0; i < statusList.Count; i++)
                        {
                            logStatusList.Add(statusList[i]);
                        }

                        // The base takes the newest entry's metadata while keeping its merged
                        // statuses.
                        logDic["search_metadata"] = search_metaDic;
                    } else {
                        // A new query moves to the next file number; the earlier file keeps its
                        // last written content.
                        currentIndex = currentIndex + 1;
                        logDic = dic;
                        logQuery = searchQuery;
                        firstWrite = false;

                    }
                }

                String filename = logDirectory + @"\twitter_" + currentIndex.ToString() + ".json";

                // Each file number is listed in fileList once, on its first write.
                if (!firstWrite)
                {
                    realiveHistory.fileList.Add(filename);
                    firstWrite = true;
                }

                // Append false: the file is rewritten with the whole merged object every time, so
                // each write is as large as everything merged so far.
                sw = new StreamWriter(filename, false, System.Text.Encoding.UTF8);
                String rawData = jsSerializer.Serialize(logDic);

                System.IO.TextWriter tw = System.IO.TextWriter.Synchronized(sw);
                tw.Write(rawData);
                tw.Flush();
                FileInfo finfo = new FileInfo(filename);
                long maxLength = optionInfo.realive.LiveCommentFileSize * 1024L * 1024L;

                // Example: a limit of 5 gives 5242880 bytes. Past it the next entry becomes a new
                // base in the next file.
                if (finfo.Length > maxLength)
                {
                    currentIndex = currentIndex + 1;
                    logDic = null;
                    firstWrite = false;
                }
            } catch (Exception) {

            } finally
            {
                // Runs even after an exception, so the file is closed on every call.
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                    sw = null;
                }
            }


        }

        /// <summary>
        /// ログディレクトリを作成
        /// </summary>
        public void createLogDirectory()
        {
            DirectoryInfo dir = new DirectoryInfo(logDirectory);
            if (!dir.Exists)
            {
                dir.Create();
            }
        }

        /// <summary>
        /// ライ?リソ?を開放
        /// </summary>
        public override void close()
        {
            //現時点はクローズ時処理はない
        }
    }
}
