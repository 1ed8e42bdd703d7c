/*
 * Writes log entries into numbered UTF-8 files nicolive_1.xml, nicolive_2.xml and so on in a
 * folder under LiveCommentPath named by the history id. Each file begins with the saved thread
 * element made into an opening tag, and close appends </thread>, so each closed file is wrapped in
 * one thread element. The logger moves to the next number when a file grows past
 * LiveCommentFileSize megabytes or when nextFile is called, and each file is listed in the
 * history's fileList on its first write. Errors in logWrite are swallowed.
 */
using System;
using System.IO;

using Quarivex.lib.log;

using DalvoDex.overlay.data;

namespace DalvoDex.overlay.core.log
{
    /// <summary>
    /// ニ?動コ??『?-ン『?(youtubeに?合)
    /// </summary>
    public class NicoLiveLogger : Logger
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
        /// ライ?書?
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// 最初に取?したthread要?を引き継いで?く
        /// </summary>
        private string threadElement;

        /// <summary>
        /// 着信用スレット用要?開始インデックス名
        /// </summary>
        private const String element_thread = "<thread";

        /// <summary>
        /// ログ?ァ?コンスト?ク?
        /// </summary>
        /// <param name="optionInfo">オプション情報</param>
        /// <param name="realiveHistory">番組情報</param>
        public NicoLiveLogger(OptionInfo optionInfo, RealiveHistory realiveHistory)
        {
            this.optionInfo = optionInfo;
            this.realiveHistory = realiveHistory;

            logDirectory = optionInfo.realive.LiveCommentPath + @"\" + realiveHistory.historyId;
            createLogDirectory();
            // firstWrite false means the next write starts a file.
            firstWrite = false;
            threadElement = null;
        }

        public override void logWrite(LoggerInfo loggerInfo) {

            try
            {
                // Example: with currentIndex 2 the entries go to nicolive_2.xml.
                string filename = logDirectory + @"\nicolive_" + currentIndex.ToString() + ".xml";
                if (writer == null)
                {
                    writer = new StreamWriter(filename, false, System.Text.Encoding.UTF8);
                    writer.AutoFlush = true;
                }
                if (!firstWrite)
                {
                    // The element is kept across files; a self-closing tag such as <thread a="1"/>
                    // is saved as <thread a="1"> so the lines after it sit inside it. Until a
                    // thread element has been seen, the first line written to a file is empty.
                    if (loggerInfo.content.StartsWith(element_thread))
                    {
                        threadElement = loggerInfo.content;
                        String last = threadElement.Substring(threadElement.Length - 2);
                        if (last.Equals(@"/>"))
                        {
                            threadElement = threadElement.Replace(@"/>", ">");
                        }
                    }
                    System.IO.TextWriter tw = System.IO.TextWriter.Synchronized(writer);
                    // On a rollover the first line of the new file is the saved thread element,
                    // followed by the content when it is not itself the thread element.
                    tw.WriteLine(threadElement);
                    if (!loggerInfo.content.StartsWith(element_thread))
                    {
                        tw.WriteLine(loggerInfo.content);
                    }
                    // Listed once per file, on the write that starts it.
                    realiveHistory.fileList.Add(filename);
                    firstWrite = true;
                }
                else
                {
                    writer.WriteLine(loggerInfo.content);
                }
                FileInfo finfo = new FileInfo(filename);
                // The limit is in megabytes. Example: 10 gives 10485760 bytes.
                if (finfo.Length > optionInfo.realive.LiveCommentFileSize * 1024L * 1024L)
                {
                    currentIndex = currentIndex + 1;
                    firstWrite = false;
                    close();
                }
            } catch {
            }
        }
        /// <summary>
        /// 次のファイルへ
        /// </summary>
        public void nextFile() {
            // Waits, polling every 100 ms, until logList holds no entries, then closes the current
            // file so the next write starts the next number.
            while (logList.Count > 0)
            {
                System.Threading.Thread.Sleep(100);
            }
            currentIndex = currentIndex + 1;
            firstWrite = false;
            close();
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
            // The closing tag is written only while a file is open, so a second close adds
            // nothing.
            if (writer != null)
            {
                writer.WriteLine(@"</thread>");
                writer.Close();
                writer = null;
            }
        }


    }
}
