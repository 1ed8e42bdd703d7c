/*
 * Checks that a Twitter data worker and view worker both skip a result that is not JSON and one
 * with no statuses, and still handle a valid one queued after them. The data worker reaches a test
 * listener on a free local port and should send it exactly one ReceiveCommentMessage. The view
 * worker runs on its own thread and should end up with exactly one graph comment.
 */
using System;
using System.IO;
using System.Threading;
using DalvoDex.overlay;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using Quarivex.lib.twitter;
using Xunit;

public class TweetSearchTests
{
    [Fact]
    public void BadResponseDoesNotBlockLaterOnes()
    {
        // The Guid in the folder name gives each run its own comment folder.
        string dir = Path.Combine(Path.GetTempPath(), "tcov" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var info = new RealiveInfo { RealiveName = "tw" };
        info.liveMedia.media = LiveMediaEnum.Twitter;
        info.liveMedia.HashTag = "#tc";
        var history = new RealiveHistory { historyId = "tw", realiveInfo = info, optionInfo = new OptionInfo() };
        history.optionInfo.realive.LiveCommentPath = dir;
        info.realiveHistory = history;
        // One that fails to parse and one with no statuses come before a good one.
        string[] queued = { "not json", "{\"search_metadata\":{}}", "{\"statuses\":[{\"id_str\":\"1\",\"text\":\"#tc hi\"," +
            "\"created_at\":\"Wed Aug 27 13:08:45 +0900 2008\",\"user\":{\"id_str\":\"9\",\"screen_name\":\"fan\"}}]}" };

        int port = Ui.FreePort();
        var engine = Ui.Listen(port);
        // tcpPort points the data worker at the listener started on the line above.
        var data = new TwitterDataWorker(new RealiveProcessInfo(history) { tcpPort = port });
        var view = new TwitterViewWorker(history, Ui.Run(() => new TransForm()), new IniFileInfo());
        data.doStart();
        new Thread(view.run) { IsBackground = true }.Start();
        try
        {
            foreach (string json in queued)
            {
                // Both workers get the same three strings in the same order, so each must get past
                // the two bad ones to reach the good one.
                data.addStatusResult(new TwitterStatusResult { jsonData = json });
                view.addComment(new ReceiveCommentMessage { statusResult = new TwitterStatusResult { jsonData = json } });
            }
            var sent = Assert.IsType<ReceiveCommentMessage>(Ui.Take(engine));
            Assert.Equal("#tc hi", Assert.Single(sent.statusResult.resultList).Text);
            // This is polled rather than asserted at once, because the view worker works on a
            // background thread.
            Ui.Until(() => view.graphViewCommentList.Count == 1, "the view worker took the good result");
        }
        finally { data.TerminateFlg = view.TerminateFlg = true; engine.Stop(); }
    }
}
