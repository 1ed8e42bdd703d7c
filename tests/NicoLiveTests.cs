/*
 * Tests the NicoLive client against a local Python stub server and against sockets the test
 * controls itself. The class fixture starts the stub once for the test class on free ports, waits
 * until it accepts connections and points NicoLive's static login and API addresses at it; Dispose
 * kills the process. The tests cover login with a right and a wrong password, the anonymous flag
 * on posts, chat items split across reads and not duplicated on reconnect, and the comment logger
 * going on in a second file after a size rollover.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DalvoDex.overlay.core.log;
using DalvoDex.overlay.data;
using DalvoDex.overlay.NicoLiveAPI;
using Xunit;

namespace DalvoDex.overlay.Tests
{
    /// <summary>Runs stubs/nicolive_server.py on free local ports.</summary>
    public class NicoLiveStubFixture : IDisposable
    {
        Process process;

        public NicoLiveStubFixture()
        {
            // commentPort is passed to the stub, but the fixture waits only on httpPort.
            int httpPort = NicoLiveTests.FreePort(), commentPort = NicoLiveTests.FreePort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until it finds a folder holding
            // stubs/nicolive_server.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "nicolive_server.py")))
            {
                // TrimEnd drops any trailing separator, so GetDirectoryName goes up one level
                // instead of returning the same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            }
            process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(dir, "stubs", "nicolive_server.py") + "\" " + httpPort + " " + commentPort)
                { UseShellExecute = false });
            // Polls up to 100 times at 100 ms, about 10 seconds, for the HTTP port to accept a
            // connection. If it never does, the loop ends silently and the tests fail later.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", httpPort).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // These addresses are static, so setting them here redirects every client the tests
            // create.
            NicoLive.LoginUrl = "http://127.0.0.1:" + httpPort + "/secure/login?site=niconico";
            NicoLive.ApiBaseUrl = "http://127.0.0.1:" + httpPort + "/api/";
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class NicoLiveTests : IClassFixture<NicoLiveStubFixture>
    {
        /// <summary>
        /// Same as Ui.FreePort; the fixture calls it before any test instance exists.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Builds a client whose options carry only the login credentials.
        /// </summary>
        static NicoLive Client(string mail, string password)
        {
            OptionInfo option = new OptionInfo();
            option.optionNico.loginMailAddress = mail;
            option.optionNico.loginPassword = password;
            return new NicoLive(option);
        }

        /// <summary>
        /// Polls the comment list up to 100 times at 50 ms, about 5 seconds, and throws if the text
        /// never appears. The list's lock is taken on each pass because comments are added while
        /// the test waits.
        /// </summary>
        static NicoLiveComment WaitFor(NicoLive nico, string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (nico.commentList)
                {
                    NicoLiveComment found = nico.commentList.Find(c => c.text == text);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            throw new Exception("comment not received: " + text);
        }

        [Fact]
        public void LoginRefusedWithWrongPassword()
        {
            // Each call uses a fresh client, so the second, successful login shows that only the
            // bad password was refused.
            Assert.False(Client("user@example.com", "wrong").login());
            Assert.True(Client("user@example.com", "pass").login());
        }

        [Fact]
        public void PostSetsAnonymousFlagOnlyWhenAsked()
        {
            NicoLive nico = Client("user@example.com", "pass");
            Assert.True(nico.login());
            nico.start(new NicoChannelListInfo { channelId = "jk2" });
            // Waits up to 2.5 seconds for the comment connection, then a little longer before
            // posting.
            for (int i = 0; i < 50 && !nico.isTcpConnect; i++) Thread.Sleep(50);
            Thread.Sleep(300);

            nico.writeComment("red", "anon post", true);
            NicoLiveComment anon = WaitFor(nico, "anon post");
            // Asked for anonymity, the post comes back with 184 in front of the command and a user
            // id other than the client's own.
            Assert.Equal("184 red", anon.mail);
            Assert.NotEqual(nico.channelInfo.userId, anon.userId);

            nico.writeComment("", "named post", false);
            NicoLiveComment named = WaitFor(nico, "named post");
            // Without the flag, the empty command stays empty and the post carries the client's
            // own user id.
            Assert.Equal("", named.mail);
            Assert.Equal(nico.channelInfo.userId, named.userId);
            nico.disconnect();
        }

        [Fact]
        public void ChatsAreParsedAcrossReadsAndNotRepeatedOnReconnect()
        {
            // Port 0 gives a free port; the test acts as the comment server itself.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            NicoLive nico = Client("x", "y");
            // The connection target is set directly, so no login is needed.
            nico.channelInfo = new NicoChannelInfo
            {
                addr = "127.0.0.1", port = ((IPEndPoint)server.LocalEndpoint).Port, threadId = "42"
            };
            // Each item ends with a NUL byte. The first chat's text holds escaped angle brackets
            // and a u-umlaut, which is two bytes in UTF-8.
            string chat1 = "<chat thread=\"42\" no=\"1\" vpos=\"10\" date=\"1700000000\" mail=\"184 red\" user_id=\"u1\" premium=\"1\">a &lt;b&gt; \u00fc</chat>\0";
            string chat2 = "<chat thread=\"42\" no=\"2\" vpos=\"20\" date=\"1700000001\" user_id=\"u2\">two</chat>\0";

            nico.restartConnect();
            using (TcpClient peer = server.AcceptTcpClient())
            {
                // The client's request is read up to its NUL and must name thread 42.
                Assert.Contains("thread=\"42\"", ReadItem(peer));
                byte[] all = Encoding.UTF8.GetBytes("<thread resultcode=\"0\" thread=\"42\" last_res=\"2\" ticket=\"t\"/>\0" + chat1 + chat2);
                int cut = Array.IndexOf(all, (byte)0xC3); // inside the two bytes of u-umlaut
                // Writes up to and including the first byte of the u-umlaut, pauses, then writes
                // the rest. The parser must hold the half character until the next read.
                peer.GetStream().Write(all, 0, cut + 1);
                Thread.Sleep(100);
                peer.GetStream().Write(all, cut + 1, all.Length - cut - 1);
                WaitFor(nico, "two");
            }
            NicoLiveComment first = nico.commentList[0];
            Assert.Equal(1, first.no);
            Assert.Equal("a <b> \u00fc", first.text);
            Assert.Equal("184 red", first.mail);
            Assert.Equal("u1", first.userId);
            // date is in Unix seconds; it is read as UTC and turned into local time.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime(), first.date);

            // The peer was disposed when its using block ended, so the client should notice the
            // close within 2.5 seconds.
            for (int i = 0; i < 50 && nico.isTcpConnect; i++) Thread.Sleep(50);
            Assert.False(nico.isTcpConnect);
            nico.reconnect();
            using (TcpClient peer = server.AcceptTcpClient())
            {
                ReadItem(peer);
                // The replay repeats chats 1 and 2 before a new chat 3. A final count of three
                // shows the repeats were not added again.
                byte[] again = Encoding.UTF8.GetBytes("<thread resultcode=\"0\" thread=\"42\" last_res=\"3\" ticket=\"t\"/>\0" + chat1 + chat2
                    + "<chat thread=\"42\" no=\"3\" date=\"1700000002\">three</chat>\0");
                peer.GetStream().Write(again, 0, again.Length);
                WaitFor(nico, "three");
            }
            Assert.Equal(3, nico.commentList.Count);
            nico.disconnect();
            server.Stop();
        }

        [Fact]
        public void LogLineAfterSizeRolloverIsWritten()
        {
            OptionInfo option = new OptionInfo();
            // A fresh temp folder keeps this run's log files apart from other runs.
            option.realive.LiveCommentPath = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
            // The size setting is 1 and the next line is about 1.1 million characters, so the log
            // rolls over to a second file after that line.
            option.realive.LiveCommentFileSize = 1;
            NicoLiveLogger logger = new NicoLiveLogger(option, new RealiveHistory { historyId = "n" });
            logger.start();
            logger.info("<thread thread=\"1\"/>");
            logger.info("<chat no=\"1\">" + new string('x', 1100000) + "</chat>");
            logger.info("<chat no=\"2\">after</chat>");
            logger.end();
            // The second file opens with the thread line as an opening element, holds only the
            // later chat and is closed by end.
            Assert.Equal(new[] { "<thread thread=\"1\">", "<chat no=\"2\">after</chat>", "</thread>" },
                File.ReadAllLines(Path.Combine(option.realive.LiveCommentPath, "n", "nicolive_2.xml")));
            Directory.Delete(option.realive.LiveCommentPath, true);
        }

        /// <summary>
        /// Reads bytes until the NUL that ends an item, or until ReadByte returns -1 at the end of
        /// the stream. The terminator is not included.
        /// </summary>
        static string ReadItem(TcpClient peer)
        {
            MemoryStream item = new MemoryStream();
            int b;
            while ((b = peer.GetStream().ReadByte()) > 0) item.WriteByte((byte)b);
            return Encoding.UTF8.GetString(item.ToArray());
        }
    }
}
