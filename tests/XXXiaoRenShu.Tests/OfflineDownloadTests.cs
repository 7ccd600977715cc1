/*
 * Runs the two offline helpers end to end: pictures come over HTTP from TestServer through its
 * proxy, are saved in the isolated store, read back and then deleted. Each test drives one
 * singleton helper through download, state checks, listing, reading files, cancelling, a missing
 * file and deletion, and records its finish and error callbacks. Cancelling uses a
 * BackgroundWorker already cancelled before the download starts. The singletons and the store are
 * shared, so each test uses its own book ids.
 */
using System.ComponentModel;
using System.IO.IsolatedStorage;
using ComicHelper;
using Common;
using Xunit;

namespace XXXiaoRenShu.Tests;

/// <summary>Pictures are fetched by PicDownloader from the server stand-in.</summary>
public class OfflineDownloadTests
{
    public OfflineDownloadTests()
    {
        // Downloads need only the server, not App.
        TestServer.EnsureStarted();
    }

    /// <summary>
    /// CancelAsync on a worker that supports cancellation sets CancellationPending at once, so the
    /// helper meets a cancel before it fetches the first page.
    /// </summary>
    private static BackgroundWorker CancelledWorker()
    {
        var lWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
        lWorker.CancelAsync();
        return lWorker;
    }

    /// <summary>
    /// Takes ownership of aStream and disposes it, returning its bytes for comparison with the
    /// served file.
    /// </summary>
    private static byte[] ReadAll(Stream aStream)
    {
        using (aStream)
        using (var lMemory = new MemoryStream())
        {
            aStream.CopyTo(lMemory);
            return lMemory.ToArray();
        }
    }

    [Fact]
    public void PictureBook_Download_List_Open_Cancel_Error_Delete()
    {
        var lHelper = XrsOfflineHelper.Instance;
        var lFinished = new List<bool>();
        int lErrors = 0;
        // The finish callback gets whether the whole book completed; collected in order, so Last()
        // is the latest download.
        lHelper.DownloadedXrsFinishEvent = lFinished.Add;
        lHelper.DownloadXrsPicErrorEvent = () => lErrors++;
        string[] lPages = { "/xrs/9001/01.jpg", "/xrs/9001/02.jpg" };

        lHelper.DownloadXRS("9001", lPages, "草船借箭", "三国故事");
        // The finish callback is expected to have run by the time DownloadXRS returns.
        Assert.Equal(new[] { true }, lFinished);
        Assert.Equal(DownloadStateEnum.Downloaded, lHelper.CheckDownload("9001"));
        var lModel = lHelper.GetXRSDownloadedIndex()["9001"];
        // Stored names flatten the server path: /xrs/9001/01.jpg becomes xrs-9001-01.jpg, and the
        // first page is the preview.
        Assert.Equal(("草船借箭", "三国故事", "xrs-9001-01.jpg"), (lModel.Title, lModel.Description, lModel.PreviewImage));
        Assert.Equal("xrs-9001-01.jpg", lHelper.GetXRSOffineModel("9001").PreviewImage);
        Assert.Equal(new[] { "xrs-9001-01.jpg", "xrs-9001-02.jpg" }, lHelper.GetXRSPicList("9001").Select(p => p.PicAddress));
        // The saved page holds exactly the served bytes.
        Assert.Equal(TestServer.Served("/xrs/9001/02.jpg"), ReadAll(lHelper.GetPicFileStream("9001", "xrs-9001-02.jpg")));

        // Cancelled before the first page: the book is kept as partly downloaded.
        lHelper.DownloadXRS("9002", lPages, "Cancelled", "", CancelledWorker());
        Assert.False(lFinished.Last());
        Assert.Equal(DownloadStateEnum.PartialDownload, lHelper.CheckDownload("9002"));

        // A page the server lacks is reported and leaves the book partly downloaded; a one-page
        // book still has its preview.
        lHelper.DownloadXRS("9003", new[] { "/xrs/9003/01.jpg" }, "Missing", "");
        // The only page of 9003 is not served, so the error callback runs once.
        Assert.Equal(1, lErrors);
        Assert.False(lFinished.Last());
        Assert.Equal(DownloadStateEnum.PartialDownload, lHelper.CheckDownload("9003"));
        // The preview name is set even though its file never arrived.
        Assert.Equal("xrs-9003-01.jpg", lHelper.GetXRSOffineModel("9003").PreviewImage);

        // Deleting removes the index entry, the files and the folder, and GetPicFileStream then
        // gives null.
        Assert.True(lHelper.DeleteXRSNode("9001"));
        Assert.Equal(DownloadStateEnum.NotDownload, lHelper.CheckDownload("9001"));
        Assert.DoesNotContain("9001", lHelper.GetXRSDownloadedIndex().Keys);
        Assert.Null(lHelper.GetPicFileStream("9001", "xrs-9001-01.jpg"));
        using var lStore = IsolatedStorageFile.GetUserStoreForApplication();
        Assert.False(lStore.DirectoryExists("/OfflineDownload/XiaoRenShu/9001"));
    }

    [Fact]
    public void ComicChapter_Download_ExtensionRetry_CancelThenAgain_DeleteLast()
    {
        var lHelper = ComicOfflineHelper.Instance;
        var lFinished = new List<bool>();
        lHelper.DownloadedComicFinishEvent = lFinished.Add;
        const string lCover = "http://c5.contenthost.example/Files/Cover/701.jpg";

        // The list says 02.jpg; the server has only 02.png.
        lHelper.DownloadComic("701", "7001", "1", new[] { "01.jpg", "02.jpg" }, "海边的少年", "示例漫画", lCover);
        // Still finished: the page missing as .jpg is expected to be fetched as .png, and the
        // stored name keeps the extension that worked.
        Assert.Equal(new[] { true }, lFinished);
        Assert.Equal(DownloadStateEnum.Downloaded, lHelper.CheckDownload("701", "7001"));
        // Stored names are book id, chapter id and file name joined by '-'.
        string[] lNames = { "701-7001-01.jpg", "701-7001-02.png" };
        // GetChapterModel takes the chapter number "1", GetComicPicList the chapter id "7001".
        Assert.Equal(lNames, lHelper.GetChapterModel("701", "1").Pictures.Select(p => p.PicAddress));
        Assert.Equal(lNames, lHelper.GetComicPicList("701", "7001").Select(p => p.PicAddress));
        Assert.Equal(TestServer.Served("/Files/Images/701/7001/02.png"), ReadAll(lHelper.GetPicFileStream("701", "7001", "701-7001-02.png")));
        var lBook = lHelper.GetComicOffineModel("701");
        Assert.Equal(("海边的少年", "示例漫画"), (lBook.Title, lBook.Description));
        // The cover is downloaded too and read through the one-argument overload with the stored
        // preview name.
        Assert.Equal(TestServer.Served("/Files/Cover/701.jpg"), ReadAll(lHelper.GetPicFileStream(lBook.PreviewImage)));

        // Cancel, then download the same chapter again: one chapter, downloaded.
        lHelper.DownloadComic("701", "7002", "2", new[] { "01.jpg" }, "海边的少年", "示例漫画", lCover, CancelledWorker());
        // The cancelled chapter is kept as partly downloaded.
        Assert.Equal(DownloadStateEnum.PartialDownload, lHelper.CheckDownload("701", "7002"));
        lHelper.DownloadComic("701", "7002", "2", new[] { "01.jpg" }, "海边的少年", "示例漫画", lCover);
        // Downloading it again replaces the partial chapter, so there are still two chapters in
        // all.
        Assert.Equal(new[] { "7001", "7002" }, lHelper.GetComicDownloadedIndex()["701"].Chapters.Keys);
        Assert.Equal(DownloadStateEnum.Downloaded, lHelper.CheckDownload("701", "7002"));

        // Deleting the last chapter removes the book and its folder.
        Assert.True(lHelper.DeleteComicChapterNode("701", "7001"));
        // The book stays while one chapter is left.
        Assert.NotNull(lHelper.GetComicOffineModel("701"));
        Assert.True(lHelper.DeleteComicChapterNode("701", "7002"));
        Assert.Null(lHelper.GetComicOffineModel("701"));
        using var lStore = IsolatedStorageFile.GetUserStoreForApplication();
        Assert.False(lStore.DirectoryExists("/OfflineDownload/Comic/701"));
    }

    [Fact]
    public void ComicChapter_MissingPageAndCover_IsPartial_ThenTheWholeBookDeletes()
    {
        var lHelper = ComicOfflineHelper.Instance;
        var lFinished = new List<bool>();
        lHelper.DownloadedComicFinishEvent = lFinished.Add;
        // The server has no cover for 702 and no second page of 7201.
        const string lCover = "http://c5.contenthost.example/Files/Cover/702.jpg";
        // 7201 lacks page 2, so it finishes false; 7202 has all its pages and finishes true,
        // though the cover is missing too.
        lHelper.DownloadComic("702", "7201", "1", new[] { "01.jpg", "02.jpg" }, "Comic2", "", lCover);
        lHelper.DownloadComic("702", "7202", "2", new[] { "01.jpg" }, "Comic2", "", lCover);
        Assert.Equal(new[] { false, true }, lFinished);
        Assert.Equal(DownloadStateEnum.PartialDownload, lHelper.CheckDownload("702", "7201"));

        // A whole book goes, with its folder, even while one of its chapters is partial.
        Assert.True(lHelper.DeleteComicBookNode("702"));
        Assert.Null(lHelper.GetComicOffineModel("702"));
        using var lStore = IsolatedStorageFile.GetUserStoreForApplication();
        Assert.False(lStore.DirectoryExists("/OfflineDownload/Comic/702"));
    }
}
