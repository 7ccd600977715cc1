using System.IO.IsolatedStorage;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// The app's helpers are singletons over one isolated store: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XXXiaoRenShu.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Empties the isolated store before any helper singleton loads, then leaves a saved, empty
    /// reading-record file, as a phone has after the app's first run.
    /// </summary>
    [ModuleInitializer]
    internal static void EmptyStore()
    {
        IsolatedStorageFile.GetUserStoreForApplication().Remove();
        using var lStore = IsolatedStorageFile.GetUserStoreForApplication();
        using var lFile = lStore.CreateFile("profile.pro");
        lFile.Write(Encoding.UTF8.GetBytes("<records name='records'></records>"));
    }
}

/// <summary>The server stand-in on its fixed socket port, with data the tests write.</summary>
internal static class TestServer
{
    public const string Notice = "测试公告";
    private static readonly object xLock = new();
    private static Server.StubServer xServer;
    public static string DataDir { get; private set; }

    public static void EnsureStarted()
    {
        lock (xLock)
        {
            if (xServer != null)
            {
                return;
            }
            DataDir = Directory.CreateTempSubdirectory("xxxrs-data").FullName;
            File.WriteAllText(Path.Combine(DataDir, "notice.txt"), Notice);
            // 20 books in category 115, one in 116.
            var lBooks = Enumerable.Range(1, 20).Select(i => $"{100 + i}|115|Book{i}|About book {i}").ToList();
            lBooks.Add("9001|116|草船借箭|三国故事");
            File.WriteAllLines(Path.Combine(DataDir, "books.txt"), lBooks);
            // 30 comics in japan; 701 has chapters.
            var lComics = Enumerable.Range(1, 30).Select(i => $"{700 + i}|japan|Comic{i}|连载中|About comic {i}").ToList();
            lComics[0] = "701|japan|海边的少年|已完结|示例漫画";
            File.WriteAllLines(Path.Combine(DataDir, "comics.txt"), lComics);
            Write("files/xrs/9001/01.jpg", "xrs page 1");
            Write("files/xrs/9001/02.jpg", "xrs page 2");
            Write("files/xrs/101/01.jpg", "book 1 page 1");
            Write("files/Files/Cover/701.jpg", "cover 701");
            Write("files/Files/Images/701/7001/01.jpg", "comic page 1");
            Write("files/Files/Images/701/7001/02.png", "comic page 2 as png");
            Write("files/Files/Images/701/7002/01.jpg", "chapter 2 page 1");
            Write("files/Files/Images/702/7201/01.jpg", "comic 2 page 1");
            Write("files/Files/Images/702/7202/01.jpg", "comic 2 chapter 2 page 1");
            Start();
        }
    }

    /// <summary>Stops the server (its connections close), runs aWhileDown, and starts it again.</summary>
    public static void WhileDown(Action aWhileDown)
    {
        lock (xLock)
        {
            xServer.Dispose();
            try
            {
                aWhileDown();
            }
            finally
            {
                Start();
            }
        }
    }

    private static void Start()
    {
        xServer = Server.StubServer.Start(DataDir, Server.StubServer.SocketPort, 0);
        // The picture hosts the code names stay as they are: the proxy leads them here.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + xServer.HttpPort);
    }

    public static byte[] Served(string aPath) => File.ReadAllBytes(Path.Combine(DataDir, "files", aPath.TrimStart('/')));

    private static void Write(string aPath, string aContent)
    {
        string lPath = Path.Combine(DataDir, aPath);
        Directory.CreateDirectory(Path.GetDirectoryName(lPath));
        File.WriteAllText(lPath, aContent);
    }
}
