/*
 * Drives each online request through the shared MessageHandlerTool singleton against TestServer
 * and checks what a page would receive. A lazily built App starts the server and creates the App
 * once. It then waits until the tool reports Validated and captures the start notice; every test's
 * constructor forces this before taking the tool. Ask registers a success callback under a reply
 * key, sends the command text and blocks up to ten seconds for the object the callback gets; each
 * test then unpacks that object in its own way. The tool, its connection and the server are
 * shared, so a test that closes the connection or stops the server leaves the next test to
 * reconnect.
 */
using System.Text.RegularExpressions;
using Common;
using MessageHandlers;
using Xunit;

namespace XXXiaoRenShu.Tests;

/// <summary>
/// Each online job through MessageHandlerTool.Instance as the pages call it, against the server
/// stand-in. The phone's part: App is created first.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// Static Lazy runs the startup once per run, although xUnit builds a new NetworkTests for
    /// every test.
    /// </summary>
    private static readonly Lazy<App> xApp = new(() =>
    {
        TestServer.EnsureStarted();
        var lApp = new App();
        var lTool = MessageHandlerTool.Instance;
        // SpinUntil polls for up to 10000 ms; the last status is the failure message, so a stuck
        // connection shows in the output.
        Assert.True(SpinWait.SpinUntil(() => lTool.ConnectStatu == "Validated", 10000), lTool.ConnectStatu);
        // Read right after validation, before a later test can replace the notice with the
        // connection-error text.
        xStartNotice = lTool.NoticeContent;
        return lApp;
    });

    private static string xStartNotice;

    private readonly MessageHandlerTool xTool;

    public NetworkTests()
    {
        // Touching Value runs the one-time startup before the field takes the singleton.
        _ = xApp.Value;
        xTool = MessageHandlerTool.Instance;
    }

    /// <summary>Registers aKey's success callback, sends aText, and returns what the callback got.</summary>
    private object Ask(string aKey, string aText)
    {
        var lReply = new TaskCompletionSource<object>();
        // TrySetResult keeps only the first reply if the callback fires again.
        xTool.RegisterCallBack(aKey, o => lReply.TrySetResult(o));
        xTool.SendMessage(aText);
        // Wait returns false after 10 s instead of throwing, so a missing reply fails with the
        // command text.
        Assert.True(lReply.Task.Wait(10000), "no reply to " + aText);
        return lReply.Task.Result;
    }

    [Fact]
    public void Start_ValidatesTheDevice_AndShowsTheNotice()
    {
        Assert.Equal(TestServer.Notice, xStartNotice);
    }

    [Fact]
    public void PictureBookIndex_SecondPageOfOneCategory()
    {
        var lReply = (object[])Ask("ServerXiaoRenShuIndex", "ClientGetXiaoRenShuIndex:16|115");
        var lHeader = (string[])lReply[0];
        var lEntries = (string[])lReply[1];
        // MainPage's figures.
        var lPageInfo = new PageInfo { TotalCount = int.Parse(lHeader[2]), CountPerPage = int.Parse(lHeader[3]) };
        // The first entry is "16:Book16", so the current page is 16 / 15 + 1 = 2.
        lPageInfo.CurrentPage = int.Parse(lEntries[0].Split(':')[0]) / lPageInfo.CountPerPage + 1;
        Assert.Equal((20, 15, 2, 2), (lPageInfo.TotalCount, lPageInfo.CountPerPage, lPageInfo.CurrentPage, lPageInfo.TotalPage));
        Assert.Equal(5, lEntries.Length);
        // Entries split on ';': index and title, book id 116 (100 + 16 in the test data), and an
        // empty last field.
        Assert.Equal(new[] { "16:Book16", "116", "" }, lEntries[0].Split(';'));
        // A reply without entries gives MainPage an empty list.
        object lEmpty = null;
        // Built straight from a raw reply with nothing after its last '|', and resolved without
        // the network.
        new ServerXiaoRenShuIndex("3|ServerXiaoRenShuIndex|0|15|", null, null, o => lEmpty = o, null).ResolveMessage(null);
        Assert.Empty((string[])((object[])lEmpty)[1]);
    }

    [Fact]
    public void PictureBook_Pictures()
    {
        // 9001 is the only book with two pages among the served files.
        var lReply = (object[])Ask("ServerXiaoRenShuPics", "ClientGetXiaoRenShu:9001");
        Assert.Equal(new[] { "/xrs/9001/01.jpg", "/xrs/9001/02.jpg" }, (string[])lReply[0]);
        // After the picture paths come description, title and id, in that order.
        Assert.Equal(new object[] { "三国故事", "草船借箭", "9001" }, lReply.Skip(1));
    }

    [Fact]
    public void PictureBookSearch_HitAndNoResult()
    {
        var lHit = (string[])Ask("ServerXiaoRenShuSearchResult", "ClientSearchXiaoRenShu:借箭");
        // A hit is a status and one ';'-joined id, title and first picture path; a miss is
        // NoResult and an empty field.
        Assert.Equal(new[] { "Success", "9001;草船借箭;/xrs/9001/01.jpg" }, lHit);
        var lNone = (string[])Ask("ServerXiaoRenShuSearchResult", "ClientSearchXiaoRenShu:西游");
        Assert.Equal(new[] { "NoResult", "" }, lNone);
    }

    [Fact]
    public void ComicIndex_BothHalvesOfAServerPage_WithTheTotal()
    {
        // The second argument picks the half (0 or 1) and the third gives 24 per half; japan has
        // 30 comics.
        string[] lFirst = ((string)Ask("ServerComicIndex", "ClientGetComicIndex:/comic/japan/view.html#best|0|24")).Split('|');
        string[] lSecond = ((string)Ask("ServerComicIndex", "ClientGetComicIndex:/comic/japan/view.html#best|1|24")).Split('|');
        // ComicIndexList: tiles between the key and the total.
        Assert.Equal((24, "30"), (lFirst.Length - 3, lFirst[^1]));
        Assert.Equal((6, "30"), (lSecond.Length - 3, lSecond[^1]));
        // A tile is '&'-joined cover URL, title and link; the cover host is reached through the
        // proxy TestServer sets.
        Assert.Equal(new[] { "http://c5.contenthost.example/Files/Cover/701.jpg", "海边的少年", "/comic/701" }, lFirst[2].Split('&'));
        // The second half starts after 24 tiles, at Comic25, link /comic/725.
        Assert.Equal("Comic25&/comic/725", lSecond[2].Split('&', 2)[1]);
    }

    [Fact]
    public void ComicBooks_DescriptionAndChapters()
    {
        string[] lReply = ((string)Ask("ServerComicBooks", "ClientGetComicBooks:/comic/701")).Split('|');
        // Past the two leading fields: description, chapter ids joined by '&', and cover path.
        Assert.Equal(new[] { "示例漫画", "7001&7002", "/Files/Cover/701.jpg" }, lReply.Skip(2));
    }

    [Fact]
    public void ComicPages_OfAChapter()
    {
        var lReply = (string)Ask("ServerComicPages", "ClientGetComicPages:/comic/701/list_7001.html");
        // Page file names only, as the chapter folder lists them.
        Assert.Equal(new[] { "01.jpg", "02.png" }, lReply.Split('|').Skip(2));
    }

    [Fact]
    public void ComicSearch_AsTheResultPageReadsIt()
    {
        string lResults = ((string)Ask("ServerComicSearchResult", "ClientSearchComic:海边")).Split('|')[2];
        // The third field holds brace-wrapped records; the lazy pattern ends each at its first
        // '}', and only 701's title contains the search text.
        var lMatches = new Regex("{(\\W|\\w)*?}").Matches(lResults);
        Assert.Single(lMatches);
        Assert.Equal(new[] { "id:701", "title:\"海边的少年\"", "status:\"已完结\"" }, lMatches[0].Value.Trim('{', '}').Split(','));
    }

    [Fact]
    public void ABookTheDataLacks_GoesToTheServerSqlTimeOutFailCallBack()
    {
        var lFailed = new TaskCompletionSource<object>();
        // No success callback, only a fail callback; book 404 is not in books.txt, and the fail
        // callback is expected with null.
        xTool.RegisterCallBack("ServerSqlTimeOut", null, o => lFailed.TrySetResult(o));
        xTool.SendMessage("ClientGetXiaoRenShu:404");
        Assert.True(lFailed.Task.Wait(10000));
        Assert.Null(lFailed.Task.Result);
    }

    [Fact]
    public void UnknownCommand_IsReported()
    {
        var lUnknown = new TaskCompletionSource<string>();
        Action<string> lHandler = s => lUnknown.TrySetResult(s);
        // The event lives on the singleton, so the handler is removed in finally to stop it
        // running in later tests.
        xTool.UnkownCommandReceived += lHandler;
        try
        {
            xTool.SendMessage("ClientGetSomething:1");
            Assert.True(lUnknown.Task.Wait(10000));
            // The reply is "Unkown" and the command name taken before ':'.
            Assert.Equal("Unkown|ClientGetSomething", lUnknown.Task.Result);
        }
        finally
        {
            xTool.UnkownCommandReceived -= lHandler;
        }
    }

    [Fact]
    public void Refresh_ClosesThenSends_ReconnectsValidatesAndAnswersThePendingRequest()
    {
        var lReply = new TaskCompletionSource<object>();
        // Registered before CloseConnect, so the reply to the request sent while closed still
        // finds it.
        xTool.RegisterCallBack("ServerXiaoRenShuIndex", o => lReply.TrySetResult(o));
        xTool.CloseConnect();
        // The tool is expected to reconnect, validate again and then deliver the request it held.
        xTool.SendMessage("ClientGetXiaoRenShuIndex:1|116");
        Assert.True(lReply.Task.Wait(10000));
        // Category 116 holds only 9001, so there is one entry, index 1.
        Assert.Equal("1:草船借箭;9001;/xrs/9001/01.jpg", ((string[])((object[])lReply.Task.Result)[1]).Single());
        // Once answered, no message may still be marked pending.
        Assert.False(xTool.SocketTool.IsMessagePendingFlag);
    }

    [Fact]
    public void ServerClosesThenConnectionFails_ThenTheNextRequestReconnects()
    {
        // WhileDown holds the server lock and restarts the server in finally, so a failed
        // assertion here still leaves it up for later tests.
        TestServer.WhileDown(() =>
        {
            Assert.True(SpinWait.SpinUntil(() => xTool.ConnectStatu == "Closed", 10000), xTool.ConnectStatu);
            // Closed: the tool sends nothing; the socket tool itself connects again, and fails.
            xTool.SendMessage("ClientGetXiaoRenShuIndex:1|116");
            Assert.False(xTool.SocketTool.IsMessagePendingFlag);
            xTool.SocketTool.SendMessage("ClientGetXiaoRenShuIndex:1|116");
            // Nothing listens, so the reconnect fails and the status turns Disconnected.
            Assert.True(SpinWait.SpinUntil(() => xTool.ConnectStatu == "Disconnected", 10000), xTool.ConnectStatu);
            Assert.Equal("链接服务器出错，请检查网络", xTool.NoticeContent);
        });
        // The server is back: a plain request through the tool must reconnect by itself.
        var lReply = Ask("ServerXiaoRenShuIndex", "ClientGetXiaoRenShuIndex:1|116");
        Assert.Equal("9001", ((string[])((object[])lReply)[1]).Single().Split(';')[1]);
    }

    [Fact]
    public void RepliesWithTheWrongNumberOfFields_GoToTheFailCallBack()
    {
        // lFail starts non-null so that "called with null" differs from "not called".
        object lSuccess = null, lFail = "not called";
        // A picture reply with only two fields after the key.
        new ServerXiaoRenShuPics("3|ServerXiaoRenShuPics|/a.jpg|text", null, null, o => lSuccess = o, o => lFail = o).ResolveMessage(null);
        // Both null: success was never called and fail was called with null.
        Assert.Equal((null, null), (lSuccess, lFail));
        lFail = "not called";
        // A search reply with three fields instead of a status and one result.
        new ServerXiaoRenShuSearchResult("3|ServerXiaoRenShuSearchResult|Success|a|b", null, null, o => lSuccess = o, o => lFail = o).ResolveMessage(null);
        Assert.Equal((null, null), (lSuccess, lFail));
    }

    [Fact]
    public void CrashLog_HoldsTheExceptionAndTheUndecryptableLength()
    {
        // MyCrypteException carries the length of the bytes that could not be decrypted, 37 here.
        xApp.Value.WriteExceptionMessage(new MyCrypteException(37, null));
        // A second crash is logged after the first.
        xApp.Value.WriteExceptionMessage(new InvalidOperationException("second"));
        // App writes logger.txt into the same isolated store the test opens.
        using var lStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
        using var lReader = new StreamReader(lStore.OpenFile("logger.txt", FileMode.Open, FileAccess.Read));
        string lLog = lReader.ReadToEnd();
        Assert.StartsWith("Common.MyCrypteException", lLog);
        // The first entry ends in 37 and the second follows straight after it, with no separator.
        Assert.EndsWith("37System.InvalidOperationException: second", lLog);
    }
}
