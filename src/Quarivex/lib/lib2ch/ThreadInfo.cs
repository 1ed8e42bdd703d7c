/*
 * Follows one thread by board URL and dat file name. Each getArticleInfoList call downloads the
 * whole dat and returns only the lines past readCount as ArticleInfo. It sets datOut on a
 * redirect, 404 or 410, or once the thread is full. write posts a Shift_JIS form to the host's
 * /test/bbs.cgi, using a cookie container shared by every instance, and classifies the answer page
 * as written, needing confirmation or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Quarivex.lib.log;

namespace Quarivex.lib.lib2ch
{
    /// <summary>
    /// A thread being followed: reads new posts from dat/KEY.dat and posts through test/bbs.cgi.
    /// </summary>
    [Serializable]
    public class ThreadInfo
    {
        /// <summary>
        /// A thread with this many posts takes no more.
        /// </summary>
        public const int maxArticle = 1000;

        public string boardUrl;

        /// <summary>
        /// The file name from subject.txt, such as "KEY.dat"; write takes the key from it.
        /// </summary>
        public string datFile;

        public string threadTitle;

        /// <summary>
        /// True once the thread is full or gone from the board.
        /// </summary>
        public bool datOut;

        /// <summary>
        /// Set on dat out by getArticleInfoList and on every call to write.
        /// </summary>
        public string ErrorMessage;

        /// <summary>
        /// Gets every raw dat line read.
        /// </summary>
        [NonSerialized]
        public Logger logger;

        /// <summary>
        /// Dat lines already returned.
        /// </summary>
        private int readCount;

        /// <summary>
        /// Cookies the boards set (the confirmation page sets one; the next post sends it back).
        /// </summary>
        private static CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// readCount starts at 0, so the first call returns every post.
        /// </summary>
        public ThreadInfo(ThreadListInfo threadListInfo)
        {
            boardUrl = threadListInfo.boardUrl;
            datFile = threadListInfo.datFile;
            threadTitle = threadListInfo.title;
            datOut = false;
            readCount = 0;
        }

        /// <summary>
        /// Posts added since the last call (all posts on the first).
        /// </summary>
        public List<ArticleInfo> getArticleInfoList()
        {
            List<ArticleInfo> list = new List<ArticleInfo>();
            HttpStatusCode status;
            // The whole dat is fetched each time; readCount decides which lines are new.
            byte[] data = Board2chInfo.httpGet(Board2chInfo.normalize(boardUrl) + "dat/" + datFile, out status);
            if (status != HttpStatusCode.OK)
            {
                int code = (int)status;
                // A 3xx, 404 or 410 marks the thread as dat out and returns an empty list; any
                // other non-200 status throws.
                if (code / 100 == 3 || status == HttpStatusCode.NotFound || status == HttpStatusCode.Gone)
                {
                    datOut = true;
                    ErrorMessage = datFile + ": " + code;
                    return list;
                }
                throw new WebException(datFile + ": " + code);
            }
            // The text after the last newline is a line not yet complete.
            string[] lines = Board2chInfo.sjis.GetString(data).Split('\n');
            // Example: "a\nb\nc" splits into 3 pieces and count is 2, so "c" waits for a later
            // call; a file ending in "\n" leaves only an empty last piece.
            int count = lines.Length - 1;
            for (int i = readCount; i < count; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (logger != null)
                {
                    logger.info(line);
                }
                // The post number is the line index plus 1.
                list.Add(parseArticle(i + 1, line));
            }
            // readCount only grows, so a shorter download does not make old lines come back.
            if (count > readCount)
            {
                readCount = count;
            }
            // At 1000 lines read, the thread is treated as full.
            if (readCount >= maxArticle)
            {
                datOut = true;
            }
            return list;
        }

        /// <summary>
        /// Posts to the thread. title is the name field (FROM), mail the mail field, time the
        /// unix time the form was read at (0 for now). Returns 0 when written, 2 when the board
        /// asks for confirmation, -1 on error; ErrorMessage holds the board's text for 2 and -1.
        /// </summary>
        public int write(string title, string mail, string content, long time)
        {
            ErrorMessage = "";
            try
            {
                Encoding sjis = Board2chInfo.sjis;
                string url = Board2chInfo.normalize(boardUrl);
                // A time of 0 or less is replaced by the current unix time.
                if (time <= 0)
                {
                    time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
                // Every value is URL-encoded as Shift_JIS; bbs is the board's directory name, and
                // key is the dat file name without its extension.
                string body = "bbs=" + HttpUtility.UrlEncode(Board2chInfo.bbsName(url), sjis)
                    + "&key=" + HttpUtility.UrlEncode(Path.GetFileNameWithoutExtension(datFile), sjis)
                    + "&time=" + time
                    + "&FROM=" + HttpUtility.UrlEncode(title ?? "", sjis)
                    + "&mail=" + HttpUtility.UrlEncode(mail ?? "", sjis)
                    + "&MESSAGE=" + HttpUtility.UrlEncode(content ?? "", sjis)
                    + "&submit=" + HttpUtility.UrlEncode("書き込む", sjis);
                // After URL encoding the body holds only ASCII, so ASCII bytes carry it unchanged.
                byte[] data = Encoding.ASCII.GetBytes(body);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    new Uri(url).GetLeftPart(UriPartial.Authority) + "/test/bbs.cgi");
                request.Method = "POST";
                request.UserAgent = Board2chInfo.userAgent;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Referer = url;
                // The container is static, so a cookie set by a confirmation page goes back with
                // the next post from any instance to that host.
                request.CookieContainer = cookies;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                HttpStatusCode status;
                // readResponse returns error pages too, so their text can still serve as
                // ErrorMessage.
                string html = sjis.GetString(Board2chInfo.readResponse(request, out status));
                // A page without a title gives "", because a failed match has empty groups.
                string pageTitle = Regex.Match(html, "<title>(.*?)</title>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;

                if (status == HttpStatusCode.OK)
                {
                    // Success markers are checked first; for them ErrorMessage stays "".
                    if (html.Contains("2ch_X:true") || pageTitle.Contains("書きこみました"))
                    {
                        return 0;
                    }
                    if (html.Contains("2ch_X:cookie") || pageTitle.Contains("確認"))
                    {
                        ErrorMessage = pageText(html);
                        return 2;
                    }
                }
                // Any other page, or any non-200 status, yields -1 with the page text, or with the
                // status code when the page has no text.
                ErrorMessage = pageText(html);
                if (ErrorMessage.Length == 0)
                {
                    ErrorMessage = "bbs.cgi: " + (int)status;
                }
                return -1;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return -1;
            }
        }

        /// <summary>
        /// name&lt;&gt;mail&lt;&gt;date ID:x&lt;&gt;body&lt;&gt;title
        /// </summary>
        private static ArticleInfo parseArticle(int no, string line)
        {
            // f always has at least one field; missing later fields become empty values below.
            string[] f = Regex.Split(line, "<>");
            string dateField = f.Length > 2 ? f[2] : "";
            ArticleInfo article = new ArticleInfo();
            article.no = no;
            article.name = plainText(f[0]);
            article.mail = f.Length > 1 ? plainText(f[1]) : "";
            // Example: "ID:abc12" gives "abc12"; with no ID the value is "".
            article.id = Regex.Match(dateField, @"ID:([^\s<]+)").Groups[1].Value;
            article.date = DateTime.MinValue;
            Match m = Regex.Match(dateField,
                @"(\d{2,4})/(\d{1,2})/(\d{1,2})\D*?(\d{1,2}):(\d{1,2})(?::(\d{1,2}))?(?:\.(\d+))?");
            if (m.Success)
            {
                try
                {
                    int year = int.Parse(m.Groups[1].Value);
                    // Fraction digits are padded or cut to milliseconds: ".5" gives 500, ".1234"
                    // gives 123.
                    int ms = m.Groups[7].Success ? int.Parse(m.Groups[7].Value.PadRight(3, '0').Substring(0, 3)) : 0;
                    // A two-digit year gets 2000 added. Out-of-range parts such as month 13 throw
                    // and are caught, so date stays MinValue.
                    article.date = new DateTime(year < 100 ? year + 2000 : year,
                        int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                        int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value),
                        m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0, ms);
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
            // Each <br> and the whitespace around it becomes "\n" before the remaining tags are
            // stripped.
            article.message = f.Length > 3
                ? plainText(Regex.Replace(f[3], @"\s*<br\s*/?>\s*", "\n", RegexOptions.IgnoreCase))
                : "";
            return article;
        }

        private static string plainText(string html)
        {
            // Tags are stripped before entities are decoded, so an encoded "&lt;" survives as "<"
            // instead of being removed.
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
        }

        private static string pageText(string html)
        {
            // Uses the body content when found, else the whole page, and collapses whitespace to
            // single spaces.
            Match body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string text = plainText(body.Success ? body.Groups[1].Value : html);
            return Regex.Replace(text, @"\s+", " ");
        }
    }
}
