/*
 * Describes a board by its normalized URL and reads its thread list from subject.txt as Shift_JIS.
 * Each line is split into a dat file name and a title with a trailing post count, and the results
 * are filtered by keyword or regular expression. The static helpers here (sjis, normalize,
 * bbsName, httpGet, readResponse) are shared with ThreadInfo, so both send the same user agent and
 * receive HTTP error statuses as values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Quarivex.lib.lib2ch
{
    /// <summary>
    /// A board, addressed by its URL (http://HOST/BOARD/). Reads the thread list from subject.txt.
    /// </summary>
    [Serializable]
    public class Board2chInfo
    {
        public string boardName;

        public Board2chType boardType;

        /// <summary>
        /// http://HOST:PORT/BOARD/
        /// </summary>
        public string boardUrl;

        /// <summary>
        /// User agent sent with every request (boards hand dat files to this kind only).
        /// </summary>
        public static string userAgent = "Monazilla/1.00";

        public Board2chInfo()
        {
        }

        public Board2chInfo(string boardUrl, Board2chType boardType)
        {
            // Normalized so that appending file names such as "subject.txt" gives a valid path.
            this.boardUrl = normalize(boardUrl);
            this.boardType = boardType;
            this.boardName = bbsName(this.boardUrl);
        }

        /// <summary>
        /// All threads of the board, in subject.txt order.
        /// </summary>
        public List<ThreadListInfo> getThreadList()
        {
            return getThreadList(null, false);
        }

        /// <summary>
        /// Threads whose title contains the keyword (or matches it as a regular expression).
        /// A blank keyword keeps every thread.
        /// </summary>
        public List<ThreadListInfo> getThreadList(string keyword, bool useRegExp)
        {
            HttpStatusCode status;
            // Normalized again because boardUrl is a public field that may have been set without
            // the trailing slash.
            byte[] data = httpGet(normalize(boardUrl) + "subject.txt", out status);
            // Any status but 200 throws, redirects included, since httpGet does not follow them.
            if (status != HttpStatusCode.OK)
            {
                throw new WebException("subject.txt: " + (int)status);
            }
            bool all = keyword == null || keyword.Trim().Length == 0;
            // The regular expression is built once for all lines; an invalid pattern throws here.
            Regex regex = (!all && useRegExp) ? new Regex(keyword) : null;

            List<ThreadListInfo> list = new List<ThreadListInfo>();
            foreach (string raw in sjis.GetString(data).Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int sep = line.IndexOf("<>");
                // Skips lines with no "<>" or starting with it, such as the empty piece after the
                // final newline.
                if (sep <= 0)
                {
                    continue;
                }
                ThreadListInfo info = new ThreadListInfo();
                info.boardUrl = normalize(boardUrl);
                info.datFile = line.Substring(0, sep);
                string rest = line.Substring(sep + 2);
                // Example: "Some title (123)" gives title "Some title" and count 123; a rest
                // without a trailing count keeps the whole text and count 0.
                Match m = Regex.Match(rest, @"^(.*?)\s*\((\d+)\)\s*$");
                info.title = WebUtility.HtmlDecode(m.Success ? m.Groups[1].Value : rest);
                info.count = m.Success ? int.Parse(m.Groups[2].Value) : 0;
                long key;
                // Example: "1234567890.dat" gives key 1234567890, used as the creation time in
                // unix seconds. The upper bound is the largest value FromUnixTimeSeconds accepts;
                // otherwise createDate keeps its default.
                if (long.TryParse(Path.GetFileNameWithoutExtension(info.datFile), out key)
                    && key > 0 && key < 253402300799L)
                {
                    info.createDate = DateTimeOffset.FromUnixTimeSeconds(key).LocalDateTime;
                }
                // Without a regular expression, the match is a case-sensitive substring test.
                if (all || (regex != null ? regex.IsMatch(info.title) : info.title.Contains(keyword)))
                {
                    list.Add(info);
                }
            }
            return list;
        }

        internal static Encoding sjis
        {
            get { return Encoding.GetEncoding("shift_jis"); }
        }

        internal static string normalize(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// The board's directory name, the last segment of its URL.
        /// </summary>
        internal static string bbsName(string url)
        {
            string[] segments = new Uri(normalize(url)).Segments;
            return segments[segments.Length - 1].Trim('/');
        }

        /// <summary>
        /// GET without following redirects; an error status is returned, not thrown.
        /// </summary>
        internal static byte[] httpGet(string url, out HttpStatusCode status)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = userAgent;
            // Redirects are not followed, so a moved dat shows up as a 3xx status, which
            // ThreadInfo treats as dat out.
            request.AllowAutoRedirect = false;
            // Gzip and deflate answers are decompressed before the bytes are returned.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return readResponse(request, out status);
        }

        internal static byte[] readResponse(HttpWebRequest request, out HttpStatusCode status)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A failure with no response, such as a refused connection, is rethrown; answers
                // with an error status are read like any other.
                if (e.Response == null)
                {
                    throw;
                }
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (Stream stream = response.GetResponseStream())
            {
                // The status is captured, and the whole body is returned whatever the status is.
                status = response.StatusCode;
                MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
