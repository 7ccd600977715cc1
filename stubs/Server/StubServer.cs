// Stand-in for the app's server, written from the client's callers (see shared/PROTOCOL.md):
// every answer is computed from the data folder. Not the real server.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server;

public sealed class StubServer : IDisposable
{
    public const int SocketPort = 4502;
    private const int PageSize = 15;
    private const int ComicsPerServerPage = 48;
    private const string CoverHost = "http://c5.contenthost.example";

    private readonly string xDataDir;
    private readonly TcpListener xSocketListener;
    private readonly TcpListener xHttpListener;
    private readonly CancellationTokenSource xStop = new();

    public int HttpPort => ((IPEndPoint)xHttpListener.LocalEndpoint).Port;

    private StubServer(string aDataDir, int aSocketPort, int aHttpPort)
    {
        xDataDir = Path.GetFullPath(aDataDir);
        xSocketListener = new TcpListener(IPAddress.Loopback, aSocketPort);
        xHttpListener = new TcpListener(IPAddress.Loopback, aHttpPort);
    }

    /// <summary>Listens for the socket protocol and for picture requests (port 0: any free one).</summary>
    public static StubServer Start(string aDataDir, int aSocketPort, int aHttpPort)
    {
        var lServer = new StubServer(aDataDir, aSocketPort, aHttpPort);
        lServer.xSocketListener.Start();
        lServer.xHttpListener.Start();
        _ = lServer.AcceptLoop(lServer.xSocketListener, lServer.ServeClient);
        _ = lServer.AcceptLoop(lServer.xHttpListener, lServer.ServePicture);
        return lServer;
    }

    public void Dispose()
    {
        xStop.Cancel();
        xSocketListener.Stop();
        xHttpListener.Stop();
    }

    private async Task AcceptLoop(TcpListener aListener, Func<TcpClient, Task> aServe)
    {
        while (!xStop.IsCancellationRequested)
        {
            TcpClient lClient;
            try
            {
                lClient = await aListener.AcceptTcpClientAsync(xStop.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                using (lClient)
                {
                    try { await aServe(lClient); } catch (IOException) { } catch (SocketException) { } catch (OperationCanceledException) { }
                }
            });
        }
    }

    #region socket protocol

    private async Task ServeClient(TcpClient aClient)
    {
        aClient.NoDelay = true;
        NetworkStream lStream = aClient.GetStream();
        await Send(lStream, "0|ServerNeedValidateAuthority");
        var lBuffer = new byte[64 * 1024];
        while (true)
        {
            int lRead = await lStream.ReadAsync(lBuffer, xStop.Token);
            if (lRead == 0)
            {
                return;
            }
            await Send(lStream, Answer(Encoding.UTF8.GetString(lBuffer, 0, lRead)));
        }
    }

    private static Task Send(NetworkStream aStream, string aMessage)
    {
        return aStream.WriteAsync(Encoding.UTF8.GetBytes(aMessage)).AsTask();
    }

    /// <summary>The reply to one client message `Command:Argument`.</summary>
    public string Answer(string aMessage)
    {
        int lColon = aMessage.IndexOf(':');
        string lCommand = lColon < 0 ? aMessage : aMessage.Substring(0, lColon);
        string lArgument = lColon < 0 ? string.Empty : aMessage.Substring(lColon + 1);
        string lReply = lCommand switch
        {
            "ClientValidateAuthority" => Validate(lArgument),
            "ClientGetXiaoRenShuIndex" => XiaoRenShuIndex(lArgument),
            "ClientGetXiaoRenShu" => XiaoRenShuPics(lArgument),
            "ClientSearchXiaoRenShu" => SearchXiaoRenShu(lArgument),
            "ClientGetComicIndex" => ComicIndex(lArgument),
            "ClientGetComicBooks" => ComicBooks(lArgument),
            "ClientGetComicPages" => ComicPages(lArgument),
            "ClientSearchComic" => SearchComic(lArgument),
            _ => "Unkown|" + lCommand
        };
        return lReply ?? "0|ServerSqlTimeOut";
    }

    /// <summary>`1.2.1|serialcode|&lt;id&gt;|WP7|`, the id three decimal digits per device-id byte.</summary>
    private string Validate(string aArgument)
    {
        string[] lParts = aArgument.Split('|');
        bool lWellFormed = lParts.Length == 5 && lParts[0].Length > 0 && lParts[1] == "serialcode" &&
                           lParts[2].Length > 0 && lParts[2].Length % 3 == 0 && lParts[2].All(char.IsAsciiDigit) &&
                           lParts[3] == "WP7" && lParts[4].Length == 0;
        if (!lWellFormed)
        {
            return "2|ServerValidateResult|Fail|";
        }
        string lNoticePath = Path.Combine(xDataDir, "notice.txt");
        string lNotice = File.Exists(lNoticePath) ? File.ReadAllText(lNoticePath).Trim() : string.Empty;
        return "2|ServerValidateResult|Success|" + lNotice;
    }

    private string XiaoRenShuIndex(string aArgument)
    {
        string[] lParts = aArgument.Split('|');
        if (lParts.Length != 2 || !int.TryParse(lParts[0], out int lStart) || lStart < 1)
        {
            return null;
        }
        var lCategories = lParts[1].Split(',', StringSplitOptions.TrimEntries);
        var lBooks = Books().Where(b => lCategories.Contains(b.Category)).ToList();
        var lEntries = lBooks.Skip(lStart - 1).Take(PageSize)
            .Select((b, i) => $"{lStart + i}:{b.Title};{b.Id};{Preview(b.Id)}").ToList();
        if (lEntries.Count == 0)
        {
            return null;
        }
        return $"3|ServerXiaoRenShuIndex|{lBooks.Count}|{PageSize}|{string.Join("$", lEntries)}";
    }

    private string XiaoRenShuPics(string aBookId)
    {
        Book lBook = Books().FirstOrDefault(b => b.Id == aBookId);
        if (lBook == null)
        {
            return null;
        }
        return $"4|ServerXiaoRenShuPics|{string.Join("@", Pages(lBook.Id))}|{lBook.Description}|{lBook.Title}|{lBook.Id}";
    }

    private string SearchXiaoRenShu(string aKeyword)
    {
        var lFound = Books().Where(b => aKeyword.Length > 0 && b.Title.Contains(aKeyword, StringComparison.OrdinalIgnoreCase))
            .Select(b => $"{b.Id};{b.Title};{Preview(b.Id)}").ToList();
        return lFound.Count == 0
            ? "2|ServerXiaoRenShuSearchResult|NoResult|"
            : "2|ServerXiaoRenShuSearchResult|Success|" + string.Join("$", lFound);
    }

    /// <summary>`/comic/&lt;category&gt;/view[_pN].html#best|&lt;half&gt;|&lt;count&gt;`: a server page holds 48 comics.</summary>
    private string ComicIndex(string aArgument)
    {
        string[] lParts = aArgument.Split('|');
        var lMatch = System.Text.RegularExpressions.Regex.Match(lParts[0], @"^/comic/([^/]+)/view(?:_p(\d+))?\.html");
        if (lParts.Length != 3 || !lMatch.Success || !int.TryParse(lParts[1], out int lHalf) || !int.TryParse(lParts[2], out int lCount))
        {
            return null;
        }
        int lPage = lMatch.Groups[2].Success ? int.Parse(lMatch.Groups[2].Value) : 1;
        var lComics = Comics().Where(c => c.Category == lMatch.Groups[1].Value).ToList();
        if (lComics.Count == 0)
        {
            return null;
        }
        var lTiles = lComics.Skip((lPage - 1) * ComicsPerServerPage + lHalf * lCount).Take(lCount)
            .Select(c => $"{CoverHost}/Files/Cover/{c.Id}.jpg&{c.Title}&/comic/{c.Id}").ToList();
        lTiles.Add(lComics.Count.ToString());
        return $"{lTiles.Count}|ServerComicIndex|{string.Join("|", lTiles)}";
    }

    /// <summary>The book reference is `/comic/&lt;id&gt;`, `/comic/&lt;id&gt;/` or `&lt;id&gt;`.</summary>
    private string ComicBooks(string aReference)
    {
        string lId = aReference.Trim('/');
        lId = lId.StartsWith("comic/") ? lId.Substring("comic/".Length) : lId;
        Comic lComic = Comics().FirstOrDefault(c => c.Id == lId);
        var lChapters = lComic == null ? new List<string>() : Chapters(lComic.Id);
        if (lChapters.Count == 0)
        {
            return null;
        }
        return $"3|ServerComicBooks|{lComic.Description}|{string.Join("&", lChapters)}|/Files/Cover/{lComic.Id}.jpg";
    }

    private string ComicPages(string aChapterUrl)
    {
        var lMatch = System.Text.RegularExpressions.Regex.Match(aChapterUrl, @"^/comic/([^/]+)/list_([^/.]+)\.html$");
        if (!lMatch.Success || !Comics().Any(c => c.Id == lMatch.Groups[1].Value))
        {
            return null;
        }
        string lChapterDir = Path.Combine(xDataDir, "files", "Files", "Images", lMatch.Groups[1].Value, lMatch.Groups[2].Value);
        if (!Directory.Exists(lChapterDir))
        {
            return null;
        }
        var lFiles = Directory.GetFiles(lChapterDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
        return $"{lFiles.Count}|ServerComicPages|{string.Join("|", lFiles)}";
    }

    private string SearchComic(string aKeyword)
    {
        var lFound = Comics().Where(c => aKeyword.Length > 0 && c.Title.Contains(aKeyword, StringComparison.OrdinalIgnoreCase))
            .Select(c => $"{{id:{c.Id},title:\"{c.Title}\",status:\"{c.Status}\"}}");
        return "1|ServerComicSearchResult|[" + string.Join(",", lFound) + "]";
    }

    #endregion

    #region data folder

    private sealed record Book(string Id, string Category, string Title, string Description);

    private sealed record Comic(string Id, string Category, string Title, string Status, string Description);

    private IEnumerable<string[]> Lines(string aFile, int aFields)
    {
        string lPath = Path.Combine(xDataDir, aFile);
        if (!File.Exists(lPath))
        {
            return Enumerable.Empty<string[]>();
        }
        return File.ReadAllLines(lPath).Where(l => l.Trim().Length > 0)
            .Select(l => l.Split('|', aFields)).Where(f => f.Length == aFields);
    }

    private IEnumerable<Book> Books() => Lines("books.txt", 4).Select(f => new Book(f[0], f[1], f[2], f[3]));

    private IEnumerable<Comic> Comics() => Lines("comics.txt", 5).Select(f => new Comic(f[0], f[1], f[2], f[3], f[4]));

    /// <summary>A book's pages as site paths `/xrs/&lt;id&gt;/&lt;file&gt;`, in name order.</summary>
    private List<string> Pages(string aBookId)
    {
        string lDir = Path.Combine(xDataDir, "files", "xrs", aBookId);
        return !Directory.Exists(lDir)
            ? new List<string>()
            : Directory.GetFiles(lDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).Select(f => $"/xrs/{aBookId}/{f}").ToList();
    }

    private string Preview(string aBookId) => Pages(aBookId).FirstOrDefault() ?? string.Empty;

    private List<string> Chapters(string aComicId)
    {
        string lDir = Path.Combine(xDataDir, "files", "Files", "Images", aComicId);
        return !Directory.Exists(lDir)
            ? new List<string>()
            : Directory.GetDirectories(lDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToList();
    }

    #endregion

    #region pictures over HTTP

    /// <summary>GET of any host's path (plain or proxy-style absolute URL): `&lt;data&gt;/files&lt;path&gt;` or 404.</summary>
    private async Task ServePicture(TcpClient aClient)
    {
        NetworkStream lStream = aClient.GetStream();
        using var lReader = new StreamReader(lStream, Encoding.ASCII, false, 1024, leaveOpen: true);
        string lRequestLine = await lReader.ReadLineAsync();
        while (!string.IsNullOrEmpty(await lReader.ReadLineAsync()))
        {
        }
        string[] lParts = (lRequestLine ?? string.Empty).Split(' ');
        byte[] lBody = null;
        if (lParts.Length == 3 && lParts[0] == "GET")
        {
            string lPath = Uri.TryCreate(lParts[1], UriKind.Absolute, out Uri lUri) ? lUri.AbsolutePath : lParts[1].Split('?')[0];
            string lFilesDir = Path.Combine(xDataDir, "files");
            string lFile = Path.GetFullPath(Path.Combine(lFilesDir, Uri.UnescapeDataString(lPath).TrimStart('/')));
            if (lFile.StartsWith(lFilesDir + Path.DirectorySeparatorChar) && File.Exists(lFile))
            {
                lBody = await File.ReadAllBytesAsync(lFile);
            }
        }
        string lHead = lBody == null
            ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
            : $"HTTP/1.1 200 OK\r\nContent-Type: {ContentType(lParts[1])}\r\nContent-Length: {lBody.Length}\r\nConnection: close\r\n\r\n";
        await lStream.WriteAsync(Encoding.ASCII.GetBytes(lHead));
        if (lBody != null)
        {
            await lStream.WriteAsync(lBody);
        }
    }

    private static string ContentType(string aPath) =>
        aPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" :
        aPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "application/octet-stream";

    #endregion
}
