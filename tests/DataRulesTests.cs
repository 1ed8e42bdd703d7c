using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DalvoDex.overlay.data;
using DalvoDex.overlay.NicoLiveAPI;
using DalvoDex.overlay.utils;
using Quarivex.lib.lib2ch;
using Quarivex.lib.twitter;
using Xunit;

public class DataRulesTests
{
    static RealiveHistory History(params NGInfo[] ng)
    {
        // RealiveHistory starts with an empty, non-null ngList, and the given rules are appended
        // to it.
        var h = new RealiveHistory { realiveInfo = new RealiveInfo(), optionInfo = new OptionInfo() };
        h.ngList.AddRange(ng);
        return h;
    }

    static NGInfo Ng(NGInfoType type, string text, bool regExp = false) => new NGInfo { ngType = type, text = text, isRegExp = regExp };

    static TwitterStatus Tweet(string user, string text) => new TwitterStatus(new Dictionary<string, object> {
        { "text", text }, { "user", new Dictionary<string, object> { { "screen_name", user } } } });

    [Fact]
    public void NgRulesHideByPosterTextAndRegex()
    {
        // The three rules are an exact poster id, a plain substring, and a regex that must cover
        // the whole text.
        var h = History(Ng(NGInfoType.ID, "bad1"), Ng(NGInfoType.COMMENT, "spam"), Ng(NGInfoType.COMMENT, @"^w+$", true));
        // Board posts.
        Assert.True(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "bad1", message = "hello" }));
        Assert.True(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "ok", message = "buy spam now" }));
        // "wwww" matches ^w+$, but "www ok" does not, because of the space.
        Assert.True(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "ok", message = "wwww" }));
        Assert.False(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "ok", message = "www ok" }));
        // An ID rule is an exact match of the poster, not of the text.
        Assert.False(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "bad10", message = "bad1" }));
        // Live channel comments.
        Assert.True(NGUtils.ngCheckNicoJk(h, new NicoLiveComment { userId = "bad1", text = "x" }));
        Assert.False(NGUtils.ngCheckNicoJk(h, new NicoLiveComment { userId = "u", text = "x" }));
        // This overload checks a single rule with no history.
        Assert.True(NGUtils.ngCheckNicoJk(new NicoLiveComment { userId = "u", text = "a spam b" }, Ng(NGInfoType.COMMENT, "spam")));
        // Tweets: the rule's poster is the screen name.
        Assert.True(NGUtils.ngCheckTwitter(h, Tweet("bad1", "hi")));
        Assert.True(NGUtils.ngCheckTwitter(h, Tweet("u", "no spam")));
        Assert.False(NGUtils.ngCheckTwitter(h, Tweet("u", "fine")));
        // A regex ID rule; an empty rule hides nothing.
        Assert.True(NGUtils.ngCheckTwitter(History(Ng(NGInfoType.ID, "^bot_", true)), Tweet("bot_7", "x")));
        Assert.False(NGUtils.ngCheck2ch(History(Ng(NGInfoType.COMMENT, "")), new ArticleInfo { id = "a", message = "b" }));
    }

    static RealiveComment From(string user) => new RealiveComment(new OptionInfo(), null) { userId = user };

    [Fact]
    public void PenaltyPutsPosterOutAfterLimit()
    {
        var h = History();
        // With a limit of 2, the third comment from one poster in the same pass puts that poster
        // out. Here "a" goes out at its third comment, and "b" at one comment does not.
        h.optionInfo.realive.PenaltyOutCount = 2;
        var p = new PenaltyOutList(h);
        Assert.False(p.checkCommentNGCheck(From("a")));
        Assert.False(p.checkCommentNGCheck(From("a")));
        Assert.False(p.checkCommentNGCheck(From("b")));
        Assert.Empty(h.ngList);
        Assert.True(p.checkCommentNGCheck(From("a")));
        var ng = Assert.Single(h.ngList);
        Assert.Equal(NGInfoType.ID, ng.ngType);
        Assert.Equal("a", ng.text);
        Assert.True(ng.isPenultyOut);
        // Out stays out after a reset (added once); the reset clears the others' counts.
        Assert.False(p.checkCommentNGCheck(From("b")));
        p.limitReset();
        // After the reset, "a" is still hidden, and its rule is not added a second time.
        Assert.True(p.checkCommentNGCheck(From("a")));
        Assert.Single(h.ngList);
        Assert.False(p.checkCommentNGCheck(From("b")));
        Assert.False(p.checkCommentNGCheck(From("b")));
        // Because the reset cleared its count, "b" goes out only at its third comment after the
        // reset.
        Assert.True(p.checkCommentNGCheck(From("b")));
        // The rule added by the penalty also hides that poster in the ordinary NG check.
        Assert.True(NGUtils.ngCheck2ch(h, new ArticleInfo { id = "b", message = "x" }));
    }

    [Fact]
    public void PenaltyZeroLimitNeverPutsOut()
    {
        var h = History();
        h.optionInfo.realive.PenaltyOutCount = 0;
        var p = new PenaltyOutList(h);
        // A limit of 0 means no limit, so 20 comments from one poster are all let through.
        for (int i = 0; i < 20; i++) Assert.False(p.checkCommentNGCheck(From("a")));
        Assert.Empty(h.ngList);
    }

    [Theory]
    [InlineData(AutoThreadSelectMode.NEW_CREATE_SELECT, "b.dat")]
    [InlineData(AutoThreadSelectMode.MIDDLE_CREATE_SELECT, "a.dat")]
    [InlineData(AutoThreadSelectMode.MAX_RES_SELECT, "a.dat")]
    [InlineData(AutoThreadSelectMode.MIN_RES_SELECT, "b.dat")]
    public void AutoSelectSkipsFullAndCurrent(AutoThreadSelectMode mode, string expected)
    {
        var h = History();
        h.optionInfo.option2chnet.autoThreadSelectMode = mode;
        // A fixed base date keeps the creation order fixed: cur is day 0, a day 1, b day 2, full
        // day 5.
        var d = new DateTime(2024, 1, 1);
        Func<string, int, int, ThreadListInfo> t = (dat, day, count) =>
            new ThreadListInfo { boardUrl = "http://127.0.0.1/live/", datFile = dat, title = dat, createDate = d.AddDays(day), count = count };
        var cur = t("cur.dat", 0, 1); // oldest and fewest, but current
        // full.dat has 1000 posts and cur.dat is the current thread, so only a.dat (300 posts) and
        // b.dat (50 posts) are candidates. Newest and fewest posts pick b; most posts picks a.
        var list = new List<ThreadListInfo> { t("a.dat", 1, 300), cur, t("full.dat", 5, 1000), t("b.dat", 2, 50) };
        Assert.Equal(expected, RealiveUtils.threadAutoSelect(h, new ThreadInfo(cur), list).datFile);
        // When every thread is either full or current, the result is null.
        Assert.Null(RealiveUtils.threadAutoSelect(h, new ThreadInfo(cur), new List<ThreadListInfo> { cur, t("f.dat", 3, 1000) }));
    }

    [Fact]
    public void SavedOptionsReadBackEqual()
    {
        var options = new OptionInfo { commentColor = "green", commentSpeed = 150 };
        options.option2chnet.autoThreadSelectMode = AutoThreadSelectMode.MAX_RES_SELECT;
        options.realive.PenaltyOutCount = 3;
        options.twitter.accessToken = "token";
        string path = Path.GetTempFileName();
        options.save(path);
        // Comparing the whole XML checks that every field makes the round trip, not only the ones
        // asserted above.
        Func<OptionInfo, string> xml = o => { var w = new StringWriter(); new XmlSerializer(typeof(OptionInfo)).Serialize(w, o); return w.ToString(); };
        OptionInfo back = OptionInfo.load(path);
        Assert.Equal("green", back.commentColor);
        Assert.Equal(xml(options), xml(back));
    }
}
