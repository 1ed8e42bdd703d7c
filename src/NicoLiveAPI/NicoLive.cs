/*
 * Talks to the live service over HTTP, sharing one cookie container across requests, and to its
 * comment server over a raw TCP socket that carries XML items each ended by a NUL byte. login
 * fills the cookie container, and start asks for the player status into channelInfo and then
 * connects. connect sends a thread request and starts a background receive thread, which splits
 * the stream into items and hands each to handle. The thread answer stores the ticket and server
 * time that writeComment needs, chat items go to commentList under its lock, and chat_result wakes
 * a waiting writeComment through Monitor on postLock. lastNo and skipUpTo keep a reconnect from
 * adding comments twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

using DalvoDex.overlay.data;
using Quarivex.lib.log;

namespace DalvoDex.overlay.NicoLiveAPI
{
    /// <summary>
    /// Client of the live channel service: login, channel status, the XML comment socket and
    /// posting.
    /// </summary>
    public class NicoLive
    {
        /// <summary>Login form (POST mail, password; success sets the user_session cookie).</summary>
        public static string LoginUrl = "https://secure.nicovideo.jp/secure/login?site=niconico";

        /// <summary>Base of getplayerstatus?v=ID and getpostkey?thread=ID&amp;block_no=N.</summary>
        public static string ApiBaseUrl = "http://live.nicovideo.jp/api/";

        /// <summary>Comments asked for when the socket connects.</summary>
        const int res_from = 100;

        /// <summary>Time to wait for the server's answer to a post.</summary>
        const int post_timeout = 10000;

        /// <summary>
        /// Set by start; connect and writeComment read it, so a changed value takes effect only
        /// through restartConnect.
        /// </summary>
        public NicoChannelInfo channelInfo;

        /// <summary>Comments received, oldest first; the caller takes them from the front.</summary>
        public List<NicoLiveComment> commentList = new List<NicoLiveComment>();

        /// <summary>Gets every raw XML chunk received from the comment socket.</summary>
        public Logger logger;

        /// <summary>
        /// Only login reads it, for the mail address and password.
        /// </summary>
        private OptionInfo optionInfo;
        /// <summary>
        /// createRequest reads this field on each call, so the container that login puts here also
        /// serves the later getplayerstatus and getpostkey requests.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// The socket in use. A receive thread compares its own socket with this field, so only the
        /// current one may clear connected.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Written by the receive thread and read from the caller's thread, hence volatile.
        /// </summary>
        private volatile bool connected;
        private Thread receiveThread;
        /// <summary>
        /// Keeps the thread request and posts from interleaving their bytes on the stream.
        /// </summary>
        private readonly object sendLock = new object();

        // Taken from the thread answer of the current connection.
        private string ticket;
        /// <summary>
        /// The server's unix seconds, with the local clock reading taken when they arrived;
        /// writeComment moves forward from this pair instead of trusting the local clock alone.
        /// </summary>
        private long serverTime;
        private DateTime serverTimeAt;
        /// <summary>
        /// The server's last comment number at connect time; it stands in for lastNo in the block
        /// number until chat items arrive.
        /// </summary>
        private int lastRes;

        /// <summary>Highest comment number received on the current thread.</summary>
        private int lastNo;
        /// <summary>After a reconnect, comments up to this number were already taken.</summary>
        private int skipUpTo;

        private readonly object postLock = new object();
        /// <summary>
        /// Null means the post has no answer yet; handle sets it under postLock.
        /// </summary>
        private string chatResult;

        public NicoLive(OptionInfo optionInfo)
        {
            this.optionInfo = optionInfo;
        }

        /// <summary>
        /// Becomes false after disconnect, and also after the current socket closes, including when
        /// handle closes it because the thread was refused.
        /// </summary>
        public bool isTcpConnect
        {
            get { return connected; }
        }

        /// <summary>
        /// Posts the login form; true when the service hands out a session cookie.
        /// </summary>
        public bool login()
        {
            // A fresh container, so a session cookie from an earlier login cannot count as
            // success.
            cookies = new CookieContainer();
            // Null credentials are sent as empty fields.
            string body = "mail=" + Uri.EscapeDataString(optionInfo.optionNico.loginMailAddress ?? "")
                + "&password=" + Uri.EscapeDataString(optionInfo.optionNico.loginPassword ?? "");
            byte[] data = Encoding.UTF8.GetBytes(body);

            HttpWebRequest req = createRequest(LoginUrl);
            req.Method = "POST";
            // Success is judged by the cookies set on this first response, not on a page it might
            // redirect to.
            req.AllowAutoRedirect = false;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            // The body is ignored; getting the response is what makes the container store its
            // Set-Cookie headers. An error status makes GetResponse throw, so login throws then
            // rather than returning false.
            using (WebResponse res = req.GetResponse())
            {
            }

            foreach (Cookie cookie in cookies.GetCookies(new Uri(LoginUrl)))
            {
                // A cookie with an empty value or the value "deleted" counts as logged out.
                if (cookie.Name == "user_session" && !cookie.Expired
                    && cookie.Value.Length > 0 && cookie.Value != "deleted")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks for the channel's status and connects to its comment server.
        /// </summary>
        public void start(NicoChannelListInfo channelListInfo)
        {
            // If the status request throws, channelInfo and the current connection are left
            // untouched.
            channelInfo = setChannelInfo(channelListInfo);
            restartConnect();
        }

        /// <summary>
        /// Asks the service for the channel's current status. channelInfo is left as it is.
        /// </summary>
        public NicoChannelInfo setChannelInfo(NicoChannelListInfo channelListInfo)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(httpGet(ApiBaseUrl + "getplayerstatus?v=" + Uri.EscapeDataString(channelListInfo.channelId)));
            XmlElement root = doc.DocumentElement;
            // Any status other than "ok" throws with the error/code text, which is null when the
            // answer has none.
            if (root.GetAttribute("status") != "ok")
            {
                throw new Exception("getplayerstatus failed: " + nodeText(root, "error/code"));
            }

            NicoChannelInfo info = new NicoChannelInfo();
            info.channelId = channelListInfo.channelId;
            info.title = nodeText(root, "stream/title");
            // A missing or bad base_time leaves 0, which makes writeComment send vpos 0.
            long.TryParse(nodeText(root, "stream/base_time"), out info.baseTime);
            info.userId = nodeText(root, "user/user_id");
            info.isPremium = nodeText(root, "user/is_premium") == "1";
            info.addr = nodeText(root, "ms/addr");
            // Unlike base_time, the port is required: int.Parse throws when ms/port is absent or
            // not a number.
            info.port = int.Parse(nodeText(root, "ms/port"));
            info.threadId = nodeText(root, "ms/thread");
            return info;
        }

        /// <summary>
        /// Connects again to the same thread; comments already received are not added twice.
        /// </summary>
        public void reconnect()
        {
            disconnect();
            // Example: with lastNo 250 the server resends its recent backlog, say 151 to 250, plus
            // a new 251; only 251 reaches commentList.
            skipUpTo = lastNo;
            connect();
        }

        /// <summary>
        /// Connects afresh to channelInfo's thread (after channelInfo was changed).
        /// </summary>
        public void restartConnect()
        {
            disconnect();
            // Both counters are cleared, so every comment of the new thread is kept.
            skipUpTo = 0;
            lastNo = 0;
            connect();
        }

        public void disconnect()
        {
            TcpClient c = client;
            // Cleared before closing, so a receive thread that ends late sees client != c and
            // leaves the flag of a newer connection alone.
            client = null;
            connected = false;
            if (c != null)
            {
                c.Close();
            }
            Thread t = receiveThread;
            // Waits at most 2 s for the old reader. Joining the current thread would never return,
            // so that case is skipped.
            if (t != null && t != Thread.CurrentThread)
            {
                t.Join(2000);
            }
            receiveThread = null;
        }

        /// <summary>
        /// Posts a comment on the open connection. command holds the mail commands (e.g. "red
        /// shita"); check184 makes the post anonymous. Throws when the post is not accepted.
        /// </summary>
        public void writeComment(string command, string text, bool check184)
        {
            // A local copy, so one post never mixes fields of two channels if channelInfo is
            // replaced meanwhile.
            NicoChannelInfo info = channelInfo;
            // ticket stays null until the thread answer of the current connection arrives, because
            // connect clears it.
            if (!connected || ticket == null)
            {
                throw new InvalidOperationException("comment server is not connected");
            }

            // Example: lastNo 250 gives 251 / 100 = 2. Before any chat arrives, lastRes 1234 gives
            // 1235 / 100 = 12.
            int blockNo = (Math.Max(lastNo, lastRes) + 1) / 100;
            string answer = httpGet(ApiBaseUrl + "getpostkey?thread=" + Uri.EscapeDataString(info.threadId)
                + "&block_no=" + blockNo).Trim();
            // An answer "postkey=XYZ" yields XYZ; any other answer, or an empty key, throws below.
            string postkey = answer.StartsWith("postkey=") ? answer.Substring("postkey=".Length) : "";
            if (postkey.Length == 0)
            {
                throw new Exception("no post key");
            }

            // Example: check184 true with command "red shita" gives "184 red shita"; false with a
            // null command gives "".
            string mail = ((check184 ? "184 " : "") + (command ?? "")).Trim();
            long vpos = 0;
            // Stays 0 while either time is unknown. Example: baseTime 1000, serverTime 1500, 2.5 s
            // later: now = 1502.5 and vpos = 502.5 * 100 = 50250.
            if (info.baseTime > 0 && serverTime > 0)
            {
                double now = serverTime + (DateTime.Now - serverTimeAt).TotalSeconds;
                vpos = (long)((now - info.baseTime) * 100);
            }

            // Attribute values and the text are XML-escaped, so quotes, angle brackets and
            // ampersands in them cannot break the item.
            string chat = "<chat thread=\"" + SecurityElement.Escape(info.threadId)
                + "\" ticket=\"" + SecurityElement.Escape(ticket)
                + "\" vpos=\"" + vpos
                + "\" postkey=\"" + SecurityElement.Escape(postkey)
                + "\" mail=\"" + SecurityElement.Escape(mail)
                + "\" user_id=\"" + SecurityElement.Escape(info.userId ?? "")
                + "\" premium=\"" + (info.isPremium ? "1" : "0") + "\">"
                + SecurityElement.Escape(text ?? "") + "</chat>";

            // chatResult is cleared before sending so that an earlier answer is not mistaken for
            // this one. Monitor.Wait releases postLock, letting handle store the answer and pulse.
            // The loop checks again after each wake, because receive also pulses when the socket
            // closes, and it recomputes the time left.
            lock (postLock)
            {
                chatResult = null;
                send(chat);
                DateTime limit = DateTime.Now.AddMilliseconds(post_timeout);
                while (chatResult == null)
                {
                    int wait = (int)(limit - DateTime.Now).TotalMilliseconds;
                    if (wait <= 0 || !connected)
                    {
                        throw new Exception("no answer to the post");
                    }
                    Monitor.Wait(postLock, wait);
                }
                // Only status "0" counts as accepted; any other status throws.
                if (chatResult != "0")
                {
                    throw new Exception("post refused: status " + chatResult);
                }
            }
        }

        private void connect()
        {
            NicoChannelInfo info = channelInfo;
            TcpClient c = new TcpClient();
            // Connect throws before any field changes, so a failed connect leaves connected false.
            c.Connect(info.addr, info.port);
            ticket = null;
            client = c;
            connected = true;
            // Asks for the thread together with its recent comments, the count coming from
            // res_from and sent as a negative number.
            send("<thread thread=\"" + SecurityElement.Escape(info.threadId)
                + "\" version=\"20061206\" res_from=\"-" + res_from + "\"/>");

            // The thread captures c rather than the field, so it keeps reading its own socket
            // after a reconnect replaces client.
            receiveThread = new Thread(() => receive(c));
            // A background thread, so a reader blocked in Read does not keep the process alive.
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        private void send(string xml)
        {
            // The NUL byte ends the item, the same separator receive splits on.
            byte[] data = Encoding.UTF8.GetBytes(xml + "\0");
            lock (sendLock)
            {
                client.GetStream().Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Reads NUL separated XML items until the socket closes.
        /// </summary>
        private void receive(TcpClient c)
        {
            // Example: one read of "A\0B" handles A and keeps B in pending; when the next read
            // brings "C\0", the item BC is handled.
            byte[] buf = new byte[8192];
            MemoryStream pending = new MemoryStream();
            try
            {
                NetworkStream ns = c.GetStream();
                int n;
                // Read returns 0 when the server closes the connection. When disconnect closes the
                // socket, Read throws instead, and the empty catch below ends the loop.
                while ((n = ns.Read(buf, 0, buf.Length)) > 0)
                {
                    int from = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] == 0)
                        {
                            pending.Write(buf, from, i - from);
                            handle(c, Encoding.UTF8.GetString(pending.ToArray()));
                            pending.SetLength(0);
                            from = i + 1;
                        }
                    }
                    pending.Write(buf, from, n - from);
                }
            }
            catch
            {
            }
            finally
            {
                // Only the current socket clears the flag, so an old reader cannot mark a newer
                // connection as closed.
                if (client == c)
                {
                    connected = false;
                }
                c.Close();
                // Wakes a writeComment that is waiting, so it sees connected false at once instead
                // of waiting out its timeout.
                lock (postLock)
                {
                    Monitor.PulseAll(postLock);
                }
            }
        }

        private void handle(TcpClient c, string chunk)
        {
            // Surrounding whitespace is trimmed; an empty item, such as two NULs in a row, is
            // skipped.
            string xml = chunk.Trim();
            if (xml.Length == 0)
            {
                return;
            }
            // Logged before parsing, so items that are not well-formed XML are logged as well.
            if (logger != null)
            {
                logger.info(xml);
            }

            XmlElement e;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                e = doc.DocumentElement;
            }
            catch (XmlException)
            {
                // An item that fails to parse is dropped and reading goes on.
                return;
            }

            switch (e.Name)
            {
                case "thread":
                    if (e.GetAttribute("resultcode") != "0")
                    {
                        // The server refused the thread; the caller sees isTcpConnect false.
                        c.Close();
                        return;
                    }
                    ticket = e.GetAttribute("ticket");
                    // TryParse leaves 0 when server_time is missing, which makes writeComment send
                    // vpos 0.
                    long.TryParse(e.GetAttribute("server_time"), out serverTime);
                    serverTimeAt = DateTime.Now;
                    int.TryParse(e.GetAttribute("last_res"), out lastRes);
                    break;

                case "chat":
                    NicoLiveComment comment = parseChat(e);
                    // Drops comments a reconnect delivers again; skipUpTo is 0 after
                    // restartConnect, so nothing is dropped then.
                    if (comment.no <= skipUpTo)
                    {
                        return;
                    }
                    if (comment.no > lastNo)
                    {
                        lastNo = comment.no;
                    }
                    // The list is shared with the caller's thread, so code taking comments must
                    // lock the same list.
                    lock (commentList)
                    {
                        commentList.Add(comment);
                    }
                    break;

                case "chat_result":
                    lock (postLock)
                    {
                        chatResult = e.GetAttribute("status");
                        Monitor.PulseAll(postLock);
                    }
                    break;
            }
        }

        /// <summary>
        /// Attributes that are missing or not numbers leave no, vpos, premium and the date parts at
        /// 0.
        /// </summary>
        private static NicoLiveComment parseChat(XmlElement e)
        {
            NicoLiveComment comment = new NicoLiveComment();
            comment.thread = e.GetAttribute("thread");
            int.TryParse(e.GetAttribute("no"), out comment.no);
            int.TryParse(e.GetAttribute("vpos"), out comment.vpos);
            long date;
            long.TryParse(e.GetAttribute("date"), out date);
            long usec;
            long.TryParse(e.GetAttribute("date_usec"), out usec);
            // Ticks are 100 ns, hence usec * 10. Example: date 1000 and date_usec 500000 give
            // 1000.5 s after the epoch in UTC, then converted to local time.
            comment.date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(date).AddTicks(usec * 10).ToLocalTime();
            comment.mail = e.GetAttribute("mail");
            comment.userId = e.GetAttribute("user_id");
            int.TryParse(e.GetAttribute("premium"), out comment.premium);
            // InnerText returns the comment text with XML entities decoded.
            comment.text = e.InnerText;
            return comment;
        }

        private HttpWebRequest createRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.CookieContainer = cookies;
            return req;
        }

        /// <summary>
        /// The body is decoded as UTF-8; an error status makes GetResponse throw.
        /// </summary>
        private string httpGet(string url)
        {
            HttpWebRequest req = createRequest(url);
            using (WebResponse res = req.GetResponse())
            using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The path is an XPath relative to root; a missing node gives null.
        /// </summary>
        private static string nodeText(XmlElement root, string path)
        {
            XmlNode node = root.SelectSingleNode(path);
            return node == null ? null : node.InnerText;
        }
    }
}
