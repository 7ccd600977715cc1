/*
 * Shows a comic's detail screen: cover, title, description, and two parallel grids of chapter
 * buttons, one for reading and one for downloading. Chapter URLs come from the app-wide
 * XrsBooksPaths array. OnLoaded reads the query string and builds both grids from the last index
 * downward. With more than 200 chapters, vertical swipes at either end of a scroll viewer slide a
 * 50-button window by 25. Tapping a chapter either opens locally stored pages, or sends a
 * ClientGetComicPages request whose ServerComicPages reply stores page paths on the App and
 * navigates to the watch or download page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Common;
using ComicHelper;
using Microsoft.Phone.Controls;
using MessageHandlers;

namespace XXXiaoRenShu.Comic
{
    public partial class ComicDetailPage : PhoneApplicationPage
    {
        /// <summary>
        /// Raw BookId from the query string; it is passed through FilterBookIdFromUrl wherever a
        /// bare id is needed.
        /// </summary>
        private string xBookId;
        private string xChapterId;
        private MessageHandlerTool xMsgHandler;
        private PageHelper xPageHelper;

        private ComicProfileHelper xComicProfileHelper;
        private ComicOfflineHelper xComicOfflineHelper;

        /// <summary>
        /// Maximum number of buttons built per grid. It is 50 when the swipe window is active,
        /// otherwise 200, which covers every chapter.
        /// </summary>
        private int xIndexCountPerPage = 50;
        /// <summary>
        /// Index into xPaths of the top button; the grid counts down from here, so the highest
        /// chapter numbers appear first.
        /// </summary>
        private int xIndexStart;
        private int xIndexEnd;

        /// <summary>
        /// Label of the tapped button, passed on as ChapterNo in the navigation query.
        /// </summary>
        private string xClickedChapter;
        private string xCoverPath;

        /// <summary>
        /// Chapter URLs; index i is shown as chapter i + 1, so xPaths[0] is chapter 1.
        /// </summary>
        private string[] xPaths;

        private Point xMoveStartPoint;
        private Point xMoveEndPoint;
        /// <summary>
        /// Set from Downloaded=Yes. When true, every chapter is treated as stored locally, whatever
        /// the offline helper reports.
        /// </summary>
        private bool xIsFromDownloaded;
        public ComicDetailPage()
        {
            InitializeComponent();

            xPageHelper = new PageHelper(this, LayoutRoot);
            xComicOfflineHelper = ComicOfflineHelper.Instance;

            xMsgHandler = MessageHandlerTool.Instance;
            xComicProfileHelper = ComicProfileHelper.Instance;
            xPaths = (Application.Current as App).XrsBooksPaths;
            // Only long books get the swipe handlers. For 200 or fewer chapters, one 200-button
            // window already holds them all, so no sliding is needed.
            if (xPaths.Length > 200)
            {
                xIndexCountPerPage = 50;
                scvChapters.ManipulationCompleted += ScvChaptersOnManipulationCompleted;
                scvChapters.ManipulationDelta += ScvChaptersOnManipulationDelta;
                scvChapters.ManipulationStarted += ScvChaptersOnManipulationStarted;

                // The download grid shares the handlers and state, so a swipe on either viewer
                // rebuilds both grids together.
                scvDownload.ManipulationCompleted += ScvChaptersOnManipulationCompleted;
                scvDownload.ManipulationDelta += ScvChaptersOnManipulationDelta;
                scvDownload.ManipulationStarted += ScvChaptersOnManipulationStarted;
            }
            else
            {
                xIndexCountPerPage = 200;
            }
            xIndexStart = 0;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Records where the swipe began; ScvChaptersOnManipulationCompleted compares it with the
        /// end point.
        /// </summary>
        private void ScvChaptersOnManipulationStarted(object sender, ManipulationStartedEventArgs manipulationStartedEventArgs)
        {
            xMoveStartPoint = manipulationStartedEventArgs.ManipulationOrigin;
        }

        private void ScvChaptersOnManipulationDelta(object sender, ManipulationDeltaEventArgs manipulationDeltaEventArgs)
        {

        }

        /// <summary>
        /// Runs on a downward swipe, and only when the swiped viewer is at its top. It moves the
        /// window toward higher chapter indices by half a window. For example, with 300 chapters
        /// and xIndexStart 274, the start becomes 299. From 299, the guard sees 324 &gt; 300 and
        /// returns.
        /// </summary>
        private void ScvRollDown(ScrollViewer aViewer)
        {
            if (aViewer.VerticalOffset == 0)
            {
                if (xIndexStart + xIndexCountPerPage / 2 > xPaths.Length)
                {
                    return;
                }
                xPageHelper.LockPage(wrpPages);
                wrpPages.Children.Clear();
                wrpDownload.Children.Clear();
                // Both grids are cleared first, so AddIndexToList rebuilds them in step from the
                // new start.
                xIndexStart = xIndexStart + xIndexCountPerPage / 2;
                AddIndexToList(xIndexStart);
                // Scrolls near the middle of the rebuilt grid so the user stays near where they
                // were and the edge test does not fire again at once.
                scvChapters.ScrollToVerticalOffset(wrpPages.Height / 2 - 80);
                scvDownload.ScrollToVerticalOffset(wrpDownload.Height / 2 - 80);
                xPageHelper.UnlockPage();
            }
        }

        /// <summary>
        /// Runs on an upward swipe, and only when the swiped viewer is scrolled to its bottom. It
        /// moves the window toward chapter 1 by half a window, for example from 299 to 274. It
        /// stops when the start would drop below 0.
        /// </summary>
        private void ScvRollUp(ScrollViewer aViewer)
        {
            if (aViewer.VerticalOffset + aViewer.Height == aViewer.ExtentHeight)
            {
                if (xIndexStart - xIndexCountPerPage / 2 < 0)
                {
                    return;
                }
                xPageHelper.LockPage(wrpPages);
                wrpPages.Children.Clear();
                wrpDownload.Children.Clear();
                xIndexStart = xIndexStart - xIndexCountPerPage / 2;
                AddIndexToList(xIndexStart);
                // The larger offset than in ScvRollDown keeps the view nearer the lower half after
                // shifting toward earlier chapters.
                scvChapters.ScrollToVerticalOffset(wrpPages.Height / 2 - 560);
                scvDownload.ScrollToVerticalOffset(wrpDownload.Height / 2 - 560);
                xPageHelper.UnlockPage();
            }
        }

        /// <summary>
        /// Derives the end point and picks a direction from the vertical difference only. ScvRollUp
        /// or ScvRollDown then decides whether the viewer is at the matching edge.
        /// </summary>
        private void ScvChaptersOnManipulationCompleted(object sender, ManipulationCompletedEventArgs manipulationCompletedEventArgs)
        {
            // ManipulationOrigin is where the swipe began; the end adds the total translation.
            xMoveEndPoint = new Point(manipulationCompletedEventArgs.ManipulationOrigin.X + manipulationCompletedEventArgs.TotalManipulation.Translation.X,
                                      manipulationCompletedEventArgs.ManipulationOrigin.Y + manipulationCompletedEventArgs.TotalManipulation.Translation.Y);
            var aDirection = CheckHorizonMoveDirection(xMoveStartPoint, xMoveEndPoint);
            switch (aDirection)
            {
                case MoveDirection.Up:
                    ScvRollUp(sender as ScrollViewer);
                    break;
                case MoveDirection.Down:
                    ScvRollDown(sender as ScrollViewer);
                    break;
            }
        }

        /// <summary>
        /// A positive Y difference means Down. Zero or negative, including a tap with no movement,
        /// counts as Up.
        /// </summary>
        private MoveDirection CheckHorizonMoveDirection(Point aStartPoint, Point aStopPoint)
        {
            if (aStopPoint.Y - aStartPoint.Y > 0)
            {
                return MoveDirection.Down;
            }
            return MoveDirection.Up;
        }

        /// <summary>
        /// Fills the page on first load. Returning to the page with the same BookId skips this, so
        /// the scroll position and window are kept.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (xPageHelper.IsPageReload(() => NavigationContext.QueryString.ContainsKey("BookId") &&
                                               !String.IsNullOrEmpty(xBookId) &&
                                               xBookId == NavigationContext.QueryString["BookId"]))
            {
                return;
            }

            txbDescription.Text = (Application.Current as App).BookDescription;
            xPageHelper.LockPage();
            // Reads BookId, Title, CoverPath and Downloaded. Without enough query keys the grids
            // stay empty and only the description is set.
            if (NavigationContext.QueryString.Count() >= 3)
            {
                xBookId = NavigationContext.QueryString["BookId"];
                txtTitle.Text = NavigationContext.QueryString["Title"];
                xCoverPath = NavigationContext.QueryString["CoverPath"];
                xIsFromDownloaded = NavigationContext.QueryString["Downloaded"] == "Yes";
                // A downloaded cover is read as a stream from offline storage; otherwise the cover
                // path is loaded as a URI.
                if (xIsFromDownloaded)
                {
                    BitmapSource aBitmap = new BitmapImage();
                    aBitmap.SetSource(ComicOfflineHelper.Instance.GetPicFileStream(xCoverPath));
                    imgPreview.Source = aBitmap;
                }
                else
                {
                    imgPreview.Source = new BitmapImage(new Uri(xCoverPath, UriKind.RelativeOrAbsolute));
                }
                wrpPages.Children.Clear();
                wrpDownload.Children.Clear();
                // Starts at the last chapter so the first window shows the newest chapters.
                xIndexStart = xPaths.Length - 1;
                AddIndexToList(xIndexStart);
            }
            xPageHelper.UnlockPage();
        }

        /// <summary>
        /// Adds one read button and one download button per index, from aStartPostion down to 0, at
        /// most xIndexCountPerPage of each. It then sizes both grids for rows of five buttons, 80
        /// pixels each, plus 20.
        /// </summary>
        private void AddIndexToList(int aStartPostion)
        {
            int aIndexEnd = 0;
            for (int i = aStartPostion; i >= 0 && (aStartPostion - i) < xIndexCountPerPage; i--)
            {
                HyperlinkButton aButton = new HyperlinkButton()
                                          {
                                              Content = (i + 1).ToString(),
                                              Style = Resources["PageHplButtonStyle"] as Style,
                                              Tag = xPaths[i]
                                          };
                aButton.Tap += GoToComicPage;
                HyperlinkButton aDownlodBtn = new HyperlinkButton()
                {
                    Content = (i+1).ToString(),
                    Style = Resources["PageHplButtonStyle"] as Style,
                    Tag = xPaths[i]
                };
                

                // A chapter counts as downloaded if the whole book came from storage, or if the
                // offline helper reports it Downloaded. Its download button is then disabled and
                // gets no tap handler.
                if ((xIsFromDownloaded || xComicOfflineHelper.CheckDownload(FilterBookIdFromUrl(xBookId), FilterChapterIdFromUrl(xPaths[i])) == DownloadStateEnum.Downloaded))
                {
                    aDownlodBtn.IsEnabled = false;
                    if (xIsFromDownloaded)
                    {
                        // For a stored book the label comes from the chapter map rather than the
                        // index number, and the download button copies it.
                        aButton.Content = GlobalHelper.ComicChaptersMapForDetailPage[xPaths[i]];
                    }
                    aDownlodBtn.Content = aButton.Content;
                }
                else
                {
                    aDownlodBtn.Tap += DownloadComicChapter;
                }

                wrpPages.Children.Add(aButton);
                wrpDownload.Children.Add(aDownlodBtn);
                // After the loop this holds the button count minus one.
                aIndexEnd = aStartPostion - i;
            }

            // When the loop ran down to index 0, the count is fixed up before sizing. For example,
            // start 9 gives aIndexEnd 9, then 10, so 2 rows and height 180. A full 50-button
            // window from 299 keeps 49, giving 9 + 1 = 10 rows and height 820.
            if (aIndexEnd == aStartPostion)
            {
                aIndexEnd++;
            }
            wrpPages.Height = 80 * ((aIndexEnd % 5) == 0 ? aIndexEnd / 5 : aIndexEnd / 5 + 1) + 20;
            wrpDownload.Height = wrpPages.Height;
        }

        /// <summary>
        /// Requests the chapter's page list from the server, then opens the download page for it.
        /// </summary>
        private void DownloadComicChapter(object sender, RoutedEventArgs routedEventArgs)
        {
            HyperlinkButton aBtn = sender as HyperlinkButton;
            xClickedChapter = aBtn.Content.ToString();
            xChapterId = FilterChapterIdFromUrl(aBtn.Tag.ToString());
            GetChapterPages(aBtn.Tag.ToString(),
                            DownloadChapterOnGetChapterSuc);
        }

        /// <summary>
        /// Opens a chapter for reading: from local storage when it is downloaded, otherwise after
        /// fetching its page list from the server.
        /// </summary>
        private void GoToComicPage(object sender, RoutedEventArgs routedEventArgs)
        {
            HyperlinkButton aBtn = sender as HyperlinkButton;
            xClickedChapter = aBtn.Content.ToString();

            xChapterId = FilterChapterIdFromUrl(aBtn.Tag.ToString());
            if (xIsFromDownloaded || xComicOfflineHelper.CheckDownload(FilterBookIdFromUrl(xBookId), xChapterId) ==
                DownloadStateEnum.Downloaded)
            {
                GoToWatchPageWithDownload(xChapterId);
                return;
            }
            GetChapterPages(aBtn.Tag.ToString(),
                            OnGetComicPageSuc);
        }

        /// <summary>
        /// Builds the page list from the stored pictures' addresses, puts it in ComicPagesPath, and
        /// opens the watch page with Downloaded=True.
        /// </summary>
        private void GoToWatchPageWithDownload(string aChapterId)
        {
            xPageHelper.LockPage();
            List<OfflinePicModel> aList = ComicOfflineHelper.Instance.GetComicPicList(FilterBookIdFromUrl(xBookId), aChapterId);
            List<string> aRes = new List<string>();

            for (int i = 0; i < aList.Count; i++)
            {
                aRes.Add(aList[i].PicAddress);
            }
            (Application.Current as App).ComicPagesPath = aRes.ToArray();

            xPageHelper.UnlockPage();
            NavigationService.Navigate(
                new Uri(
                    string.Format(
                        "/Comic/ComicWatchPage.xaml?BookId={0}&ChapterId={1}&Downloaded={2}&Title={3}&ChapterNo={4}&CoverPath={5}",
                        FilterBookIdFromUrl(xBookId.ToLower()),
                        xChapterId,
                        "True",
                        Uri.EscapeDataString(txtTitle.Text),
                        xClickedChapter,Uri.EscapeDataString(xCoverPath)),
                    UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Locks the page and sends the request. The callback is registered before sending so the
        /// ServerComicPages reply finds it. The success callbacks here unlock the page.
        /// </summary>
        private void GetChapterPages(string aChapterUrl, Action<object> aSuccessCallBack, Action<object> aFailCallBack = null)
        {
            xPageHelper.LockPage();
            xMsgHandler.RegisterCallBack("ServerComicPages", aSuccessCallBack, aFailCallBack);
            xMsgHandler.SendMessage("ClientGetComicPages:" + aChapterUrl);
        }

        /// <summary>
        /// Takes the reply as a '|'-separated string and drops its first two fields. The rest
        /// become the page paths, so A|B|p1|p2 gives [p1, p2].
        /// </summary>
        private void DownloadChapterOnGetChapterSuc(object obj)
        {
            (Application.Current as App).ComicPagesPath = (obj as string).Split('|').Skip(2).ToArray();
            // Control and navigation work is sent through the Dispatcher so it runs on the UI
            // thread.
            Dispatcher.BeginInvoke(() =>
                                   {
                                       xPageHelper.UnlockPage();
                                       NavigationService.Navigate(
                                           new Uri(
                                               string.Format(
                                                   "/Comic/ComicDownloadPage.xaml?BookId={0}&ChapterId={1}&Title={2}&ChapterNo={3}&CoverPath={4}",
                                                   FilterBookIdFromUrl(xBookId),
                                                   xChapterId,
                                                   Uri.EscapeDataString(txtTitle.Text),
                                                   xClickedChapter,Uri.EscapeDataString(xCoverPath)),
                                               UriKind.RelativeOrAbsolute));
                                   });
        }

        /// <summary>
        /// Same reply handling as DownloadChapterOnGetChapterSuc, but it opens the watch page with
        /// Downloaded=Flag instead of the download page.
        /// </summary>
        private void OnGetComicPageSuc(object obj)
        {
            (Application.Current as App).ComicPagesPath = (obj as string).Split('|').Skip(2).ToArray();
            Dispatcher.BeginInvoke(() =>
                                   {
                                       xPageHelper.UnlockPage();
                                       NavigationService.Navigate(
                                           new Uri(
                                               string.Format(
                                                   "/Comic/ComicWatchPage.xaml?BookId={0}&ChapterId={1}&Downloaded={2}&Title={3}&ChapterNo={4}&CoverPath={5}",
                                                   FilterBookIdFromUrl(xBookId),
                                                   xChapterId,
                                                   "Flag",
                                                   Uri.EscapeDataString(txtTitle.Text),
                                                   xClickedChapter,Uri.EscapeDataString(xCoverPath)),
                                               UriKind.RelativeOrAbsolute));
                                   });
        }

        /// <summary>
        /// Adds the book to favourites and shows a confirmation only when the insert returns a
        /// non-null result.
        /// </summary>
        private void btnAddToFavo_Click(object sender, RoutedEventArgs e)
        {
            if (xComicProfileHelper.InsertComicFavo(xBookId, txtTitle.Text, xCoverPath) != null)
            {
                MessageBox.Show("收藏成功");
            }
        }

        /// <summary>
        /// Starts reading from the saved record for this book if there is one, otherwise from
        /// chapter 1. The reply is handled by OnGetComicPageSuc.
        /// </summary>
        private void btnHaveALook_Click(object sender, RoutedEventArgs e)
        {
            var aRecord = xComicProfileHelper.GetComicRecord(FilterBookIdFromUrl(xBookId));
            xPageHelper.LockPage();
            xMsgHandler.RegisterCallBack("ServerComicPages", OnGetComicPageSuc);
            if (aRecord != null)
            {
                //继续之前看的记录
                xClickedChapter = aRecord.Attribute("ChapterNo").Value;
                xChapterId = aRecord.Attribute("ChapterId").Value;
                // Rebuilds the chapter URL from the record's BookId and ChapterId, in the
                // /comic/{book}/list_{chapter}.html shape.
                xMsgHandler.SendMessage("ClientGetComicPages:" + string.Format("/comic/{0}/list_{1}.html", aRecord.Attribute("BookId").Value, xChapterId));
            }
            else
            {
                //这本书的第一页
                xClickedChapter = "1";
                // Takes the text after the first '_' and drops ".html". For example,
                // /comic/17820/list_13413.html gives 13413.
                xChapterId = xPaths[0].Split('_')[1].Replace(".html", "");
                xMsgHandler.SendMessage("ClientGetComicPages:" + xPaths[0]);
            }
        }

        /// <summary>
        /// When a chapter download has finished, disables its download button on return.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (!String.IsNullOrEmpty(GlobalHelper.DownloadedChapterId))
            {
                // No button matches before Loaded builds the list, or when the chapter lies outside
                // the window shown.
                var aUi = wrpDownload.Children.FirstOrDefault(aChild => FilterChapterIdFromUrl((aChild as HyperlinkButton).Tag.ToString()) == GlobalHelper.DownloadedChapterId);
                if (aUi != null)
                {
                    (aUi as HyperlinkButton).IsEnabled = false;
                }
                // The id is cleared after one use so later visits do not disable buttons again.
                GlobalHelper.DownloadedChapterId = string.Empty;
            }
            base.OnNavigatedTo(e);
        }

        #region tools
        /// <summary>
        /// http://www.17173.com/comic/20953/list_6990.html
        /// 取"/comic/17820/list_13413.html" 中间的部分
        /// </summary>
        /// <param name="aUrl"></param>
        /// <returns></returns>
        private string FilterBookIdFromUrl(string aUrl)
        {
            // Lowercases the URL and removes every "/" and every "comic". For example,
            // /comic/20953/ becomes 20953.
            return aUrl.ToLower().Replace("/", "").Replace("comic", "");
        }

        /// <summary>
        /// list_13505
        /// 取 "list_13413.html" 中间部分
        /// </summary>
        /// <param name="aUrl"></param>
        /// <returns></returns>
        private string FilterChapterIdFromUrl(string aUrl)
        {
            if (aUrl.Contains("_") && aUrl.Contains("."))
            {
                // Takes the text between the first '_' and the last '.'. For list_13413.html, '_'
                // is at 4 and '.' is at 10, so Substring(5, 5) gives 13413.
                return aUrl.Substring(aUrl.IndexOf("_") + 1, aUrl.LastIndexOf(".") - aUrl.IndexOf("_") - 1);
            }
            // Input without both characters, such as a bare id, is returned unchanged, so
            // already-filtered ids compare correctly.
            return aUrl;
        }
        #endregion






    }
}
