/*
 * Writes log entries as lines of one UTF-8 file per thread, named by threadInfo.datFile, in a
 * folder under LiveCommentPath named by the history id. The constructor links itself to
 * threadInfo, creates the folder and lists the file path in the history's fileList. The file is
 * opened on the first logWrite and kept open, with every write flushed, until close; logWrite and
 * close share writerLock.
 */
using System;
using System.IO;

using Quarivex.lib.log;
using Quarivex.lib.lib2ch;

using DalvoDex.overlay.data;

namespace DalvoDex.overlay.core.log
{
    /// <summary>
    /// 2chログ?ァ?(一?フ?イ?で取?用)
    /// </summary>
    public class NichRealiveLogger : Logger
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
        /// スレ情報
        /// </summary>
        private ThreadInfo threadInfo;

        /// <summary>
        /// ライ?書?
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// ログパスのベ?スパス
        /// </summary>
        private string logDirectory;

        /// <summary>
        /// Guards writer: opening, writing and closing it.
        /// </summary>
        private readonly object writerLock = new object();

        /// <summary>
        /// ログ?ァ?コンスト?ク?
        /// </summary> 
        public NichRealiveLogger(OptionInfo optionInfo, RealiveHistory realiveHistory, ThreadInfo threadInfo)
        {
            this.optionInfo = optionInfo;
            this.realiveHistory = realiveHistory;
            this.threadInfo = threadInfo;
            this.threadInfo.logger = this;
            this.writer = null;

            logDirectory = optionInfo.realive.LiveCommentPath + @"\" + realiveHistory.historyId;
            createLogDirectory();

            //ファイル名を登録
            String path = logDirectory + @"\" + threadInfo.datFile;
            // The Contains check keeps the path from being listed twice when a logger for the same
            // thread file is built again.
            if (!realiveHistory.fileList.Contains(path))
            {
                realiveHistory.fileList.Add(logDirectory + @"\" + threadInfo.datFile);
            }


        }

        public override void logWrite(LoggerInfo loggerInfo) {
            lock (writerLock) {
                if (writer == null) {
                    // Opened with append false, so an existing file of this name is overwritten by
                    // the first write; a logger that never writes leaves no file, although its
                    // path is listed.
                    writer = new StreamWriter(logDirectory + @"\" + threadInfo.datFile, false, System.Text.Encoding.UTF8);
                    writer.AutoFlush = true;
                }
                System.IO.TextWriter tw = System.IO.TextWriter.Synchronized(writer);
                tw.WriteLine(loggerInfo.content);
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
            // Returns without locking when nothing was opened; the check is repeated under the
            // lock.
            if (writer == null)
            {
                return;
            }
            // The same lock as logWrite, so a write never meets a closed or null writer.
            lock (writerLock)
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
            }
        }

    }
}
