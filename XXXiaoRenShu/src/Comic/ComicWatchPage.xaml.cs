/*
 * Shows one comic chapter a page at a time, read either from the web or from offline files, with
 * tap paging, pinch zoom and a hold menu. The page list comes from the App object, and the current
 * index in the fields drives each page load and the profile helper's reading record. Online images
 * are fetched on a background thread with one retry that swaps jpg and png, and UI work is
 * marshalled back with BeginInvoke. Switching chapters asks the message handler for the new page
 * list and opens a fresh watch page, which takes this one's place on the back stack.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using ComicHelper;
using Common;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu.Comic
{
    public partial class ComicWatchPage
    {
        #region Fields

        /// <summary>
        /// The scale last applied, kept in [1, 2] by OnPinchDelta.
        /// </summary>
        private double xInitialScale = 1;
        /// <summary>
        /// The scale when the pinch started; DistanceRatio is measured from that moment.
        /// </summary>
        private double xPinchStartScale = 1;
        /// <summary>
        /// Zero-based index into xPagesPaths. It starts at the query's Record value when one is
        /// given, else at 0, and it is the value the reading record stores.
        /// </summary>
        private int xCurrentPicIndex;
        /// <summary>
        /// Base width and height used by zoom and by the orientation toggle; the constructor resets
        /// the height to 703 for portrait.
        /// </summary>
        private int xOriginalWith = 480;
        private int xOriginalHeight = 700;
        /// <summary>
        /// This is the same array object that App.ComicPagesPath holds, so the extension swap in
        /// OnRequestFinish also rewrites the App's list.
        /// </summary>
        private string[] xPagesPaths;
        private ComicProfileHelper xComicProfileHelper = ComicProfileHelper.Instance;
        /// <summary>
        /// Set on the first failed image request so that the retry happens only once. It is cleared
        /// on success, on ImageOpened and after a second failure.
        /// </summary>
        private bool xHasTry;
        private GestureListener gslImgGstListener;
        private bool xIsDownload;
        private string xTitle;
        private string xChapterNo;
        private string xCoverPath;
        private string xBookId = string.Empty;
        private string xChapterId = string.Empty;
        private PageHelper xPageHelper;
        /// <summary>
        /// Set just before going to the capture page, so that the Loaded on return shows xBitmap
        /// again instead of reloading from the query.
        /// </summary>
        private bool xIsFromCapture;
        /// <summary>
        /// One bitmap is reused for every page, and each load calls SetSource on it.
        /// </summary>
        private BitmapImage xBitmap = new BitmapImage();
        private MessageHandlerTool xMsgHandler;
        /// <summary>
        /// One-based chapter number parsed from xChapterNo; XrsBooksPaths is indexed with this
        /// number minus one.
        /// </summary>
        private int xChapterNumber;

        #endregion

        #region Construct And Event

        public ComicWatchPage()
        {
            InitializeComponent();
            // Placeholder listener; OnLoaded replaces it with the listener that GestureService
            // gives for imgMain, and the pinch handlers bind to that one.
            gslImgGstListener = new GestureListener();
            xPageHelper = new PageHelper(this, LayoutRoot);
            xMsgHandler = MessageHandlerTool.Instance;
            imgMain.ImageOpened += ImgMainOnImageOpened;
            imgMain.Hold += ImgMainOnHold;
            // A tap turns to the next page; the hold menu swaps this handler out while the menu is
            // open.
            imgMain.Tap += NextComicPage;
            Loaded += OnLoaded;
            xOriginalWith = 480;
            xOriginalHeight = 703;
        }

        /// <summary>
        /// Formatted with the book id, the chapter id and the page file name, in that order, by
        /// LoadComicPage.
        /// </summary>
        private string ComicImgDomain = "http://c5.mangafiles.com/Files/Images/{0}/{1}/{2}";

        private void ImgMainOnImageOpened(object sender, RoutedEventArgs routedEventArgs)
        {
            // A loaded image ends any retry in progress, so the next failure gets its own retry.
            xHasTry = false;
        }

        private void PreviewComicPage(object obj, EventArgs args)
        {
            if (xCurrentPicIndex - 1 < 0)
            {
                MessageBox.Show("已经到第一页");
                return;
            }
            xCurrentPicIndex--;
            LoadComicPage(xPagesPaths[xCurrentPicIndex]);
        }

        private void NextComicPage(object obj, EventArgs args)
        {
            // With 20 pages the last index is 19, so 19 + 1 == 20 stops here instead of reading
            // past the end of the array.
            if (xCurrentPicIndex + 1 == xPagesPaths.Length)
            {
                MessageBox.Show("已经到最后一页");
                return;
            }
            xCurrentPicIndex++;
            LoadComicPage(xPagesPaths[xCurrentPicIndex]);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The listener and handlers are set on every Loaded, because the page is also loaded
            // again on return from the capture page.
            gslImgGstListener = GestureService.GetGestureListener(imgMain);
            BindImageGestureHandler();
            if (xIsFromCapture)
            {
                xIsFromCapture = false;
                imgMain.Source = xBitmap;
                return;
            }
            xBookId = NavigationContext.QueryString["BookId"];
            xChapterId = NavigationContext.QueryString["ChapterId"];
            xIsDownload = NavigationContext.QueryString["Downloaded"] == "True";
            xTitle = NavigationContext.QueryString["Title"];
            xChapterNo = NavigationContext.QueryString["ChapterNo"];
            xCoverPath = NavigationContext.QueryString["CoverPath"];
            // Record, when present, is the zero-based page at which to resume.
            if (NavigationContext.QueryString.ContainsKey("Record"))
            {
                xCurrentPicIndex = int.Parse(NavigationContext.QueryString["Record"]);
            }
            else
            {
                xCurrentPicIndex = 0;
            }
            xPagesPaths = ((App)Application.Current).ComicPagesPath;
            LoadComicPage(xPagesPaths[xCurrentPicIndex]);
            // A record is created only for a book that has none yet; later pages update it in
            // LoadComicPage and OnRequestFinish.
            if (xComicProfileHelper.GetComicRecord(xBookId) == null)
            {
                xComicProfileHelper.InsertComicRecord(xBookId, xChapterId,
                                                         xCurrentPicIndex.ToString(), xTitle, xChapterNo,
                                                         xCoverPath);
            }
        }

        /// <summary>
        /// 操作菜单
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImgMainOnHold(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Pinch and the page-turn tap are switched off while the menu is visible, so the tap
            // that closes the menu does not also turn a page.
            UnBindImageGestureHandler();
            imgMain.Tap -= NextComicPage;
            // The closing handler removes itself, so later taps only turn pages.
            EventHandler<System.Windows.Input.GestureEventArgs> mCloseMenu = null;
            mCloseMenu = (o, args) =>
                              {
                                  imgMain.Tap -= mCloseMenu;
                                  ComicMenu.Visibility = Visibility.Collapsed;
                                  imgMain.Tap += NextComicPage;
                                  BindImageGestureHandler();
                              };
            imgMain.Tap += mCloseMenu;
            ComicMenu.Visibility = Visibility.Visible;
        }
        #region 漫画图片

        /// <summary>
        /// 根据地址获取漫画图片
        /// </summary>
        /// <param name="aUrl">图片地址</param>
        private void LoadComicPage(string aUrl)
        {
            // Online loads lock the page until OnRequestFinish unlocks it. Offline loads are read
            // synchronously and never lock the page.
            if (!xIsDownload)
            {
                xPageHelper.LockPage();
                var hwr =
                    (HttpWebRequest)
                    WebRequest.Create(string.Format(ComicImgDomain, xBookId, xChapterId, aUrl));
                // Every request, including the retry, carries this same referer header.
                hwr.Headers["referer"] = "http://www.imanhua.com/";
                hwr.BeginGetResponse(OnRequestFinish, hwr);
            }
            else
            {
                var url = string.Format("/OfflineDownload/Comic/{0}/{1}/{2}", xBookId,
                                          xChapterId, aUrl);

                // The offline stream is disposed after SetSource, and the record is updated only
                // when the file was found.
                using (var stream = ComicOfflineHelper.Instance.GetPicFileStream(url))
                {
                    if (stream != null)
                    {
                        xBitmap.SetSource(stream);
                        imgMain.Source = xBitmap;
                        xComicProfileHelper.UpdateComicRecord(xBookId, xChapterId,
                                                                 xCurrentPicIndex.ToString(), xChapterNo,
                                                                 xCoverPath);
                    }
                    else
                    {
                        // A missing page shows nothing; the shared bitmap stays for the next page.
                        imgMain.Source = null;
                    }
                }
            }
        }

        private void OnRequestFinish(IAsyncResult aIr)
        {
            try
            {
                // Runs on a background thread. EndGetResponse throws for a failed request, which
                // sends control to the retry logic below.
                HttpWebResponse response = ((HttpWebRequest)aIr.AsyncState).EndGetResponse(aIr) as HttpWebResponse;
                MemoryStream mMemoryStream = new MemoryStream();
                using (var stream = response.GetResponseStream())
                {
                    stream.CopyTo(mMemoryStream);
                }
                // CopyTo leaves the position at the end; the bitmap reads from the start.
                mMemoryStream.Seek(0, SeekOrigin.Begin);
                // The bitmap and controls are touched only on the UI thread. The stream is closed
                // there after SetSource, and the view scrolls back to the top-left for the new
                // page.
                Dispatcher.BeginInvoke(() =>
                {
                    xBitmap.SetSource(mMemoryStream);
                    imgMain.Source = xBitmap;
                    mMemoryStream.Close();
                    scvImgMain.ScrollToHorizontalOffset(0);
                    scvImgMain.ScrollToVerticalOffset(0);
                    scvImgMain.UpdateLayout();
                    xPageHelper.UnlockPage();
                });
                // The record is updated right after the display is scheduled, using the index that
                // is current at this moment.
                xComicProfileHelper.UpdateComicRecord(xBookId, xChapterId, xCurrentPicIndex.ToString(), xChapterNo,
                                                      xCoverPath);
                xHasTry = false;
            }
            catch (Exception)
            {
                // A second failure in a row gives up: it shows a message, clears the image and
                // unlocks the page.
                if (xHasTry)
                {
                    xHasTry = false;
                    Dispatcher.BeginInvoke(
                        () =>
                        {
                            MessageBox.Show("获取图片地址出错，请稍候再试");
                            imgMain.Source = null;
                            xPageHelper.UnlockPage();
                        });
                }
                else
                {
                    // On the first failure the same page is retried with the other extension; for
                    // example, .../3.jpg is requested again as .../3.png. Every entry in
                    // xPagesPaths is switched as well, so later pages ask for png directly.
                    // Replace changes every occurrence of the substring, both in the address and
                    // in the paths.
                    xHasTry = true;
                    HttpWebRequest hwr = aIr.AsyncState as HttpWebRequest;
                    string s_from, s_to;
                    if (hwr.RequestUri.ToString().EndsWith("jpg"))
                    {
                        s_from = "jpg";
                        s_to = "png";
                    }
                    else
                    {
                        s_from = "png";
                        s_to = "jpg";
                    }
                    hwr = (HttpWebRequest)WebRequest.Create(hwr.RequestUri.ToString().Replace(s_from, s_to));
                    hwr.Headers["referer"] = "http://www.imanhua.com/";
                    for (int i = 0; i < xPagesPaths.Length; i++)
                    {
                        xPagesPaths[i] = xPagesPaths[i].Replace(s_from, s_to);
                    }
                    hwr.BeginGetResponse(OnRequestFinish, hwr);
                }
            }
        }

        #endregion

        #endregion

        #region 绑定资源hander

        private void UnBindImageGestureHandler()
        {
            gslImgGstListener.PinchStarted -= OnPinchStarted;
            gslImgGstListener.PinchDelta -= OnPinchDelta;
        }

        /// <summary>
        /// Unbinds first, so a second Loaded (back from the capture page) binds each handler once.
        /// </summary>
        private void BindImageGestureHandler()
        {
            UnBindImageGestureHandler();
            gslImgGstListener.PinchStarted += OnPinchStarted;
            gslImgGstListener.PinchDelta += OnPinchDelta;
        }

        #endregion

        #region 画布手势操作

        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            xPinchStartScale = xInitialScale;
        }

        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            // The scale is relative to the pinch start and clamped to [1, 2]. Starting at 1.5 with
            // a ratio of 1.6 gives 2.4, which is clamped to 2, so the portrait image becomes
            // 480*2*0.8 = 768 by 703*2*0.8 = 1124.8. At scale 1 it is 384 by 562.4.
            double scale = xPinchStartScale * e.DistanceRatio;
            if (scale < 1)
            {
                scale = 1;
            }
            if (scale > 2)
            {
                scale = 2;
            }
            imgMain.Width = xOriginalWith * scale * 0.8;
            imgMain.Height = xOriginalHeight * scale * 0.8;
            xInitialScale = scale;
        }

        #endregion


        #region 保存图片

        /// <summary>
        /// 保存图片操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The default name is the current date-time string with '/', ':' and spaces removed,
            // plus .jpg; its exact form follows the device culture.
            InputPrompt mPrompt = new InputPrompt()
            {
                Title = "保存图片",
                Message = "请输入一个图片名称：",
                Value = DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "") + ".jpg",
                IsCancelVisible = true
            };

            mPrompt.Completed +=
                (o, args) =>
                {
                    // A page whose picture is missing has no source and nothing to save.
                    if (args.PopUpResult == PopUpResult.Ok && imgMain.Source != null)
                    {
                        MediaLibrary mLib = new MediaLibrary();
                        WriteableBitmap mWriteableBitmap = new WriteableBitmap(imgMain.Source as BitmapSource);
                        MemoryStream memStream = new MemoryStream();
                        // The picture is encoded as a 1024 by 768 JPEG at quality 100, and the
                        // stream is rewound before the media library reads it.
                        mWriteableBitmap.SaveJpeg(memStream, 1024, 768, 0, 100);
                        memStream.Seek(0, SeekOrigin.Begin);
                        mLib.SavePicture(args.Result, memStream);
                        memStream.Close();
                        MessageBox.Show("保存成功");
                    }
                };
            mPrompt.Show();
        }

        #endregion

        private void CaptureMenuItem_Click(object sender, RoutedEventArgs e)
        {

            ((App)Application.Current).CaptureBitmap = imgMain.Source as BitmapSource;
            xIsFromCapture = true;
            NavigationService.Navigate(new Uri("/CapturePage.xaml", UriKind.RelativeOrAbsolute));
        }

        #region 切换话

        private void NextChapterPage(object sender, EventArgs e)
        {
            if (xIsDownload)
            {
                MessageBox.Show("亲～离线模式下暂不支持上下话切换");
                return;
            }
            // xChapterNo is the one-based number from the query; a value equal to the number of
            // chapter paths means this is the last chapter.
            xChapterNumber = int.Parse(xChapterNo);
            if (xChapterNumber == ((App)Application.Current).XrsBooksPaths.Length)
            {
                MessageBox.Show("已经是最后一话");
                return;
            }
            xPageHelper.LockPage();
            xChapterNumber++;
            xMsgHandler.RegisterCallBack("ServerComicPages", NavigateToNewChapter);
            // The chapter id is the part after '_' with .html removed, so /comic/12/list_7.html
            // gives 7. It is set before the reply arrives, so NavigateToNewChapter can pass it on.
            xChapterId = ((App)Application.Current).XrsBooksPaths[xChapterNumber - 1].Split('_')[1].Replace(".html", "");
            xMsgHandler.SendMessage("ClientGetComicPages:" + ((App)Application.Current).XrsBooksPaths[xChapterNumber - 1]);
        }

        private void PreviewChapterPage(object sender, EventArgs e)
        {
            if (xIsDownload)
            {
                MessageBox.Show("亲～离线模式下暂不支持上下话切换");
                return;
            }
            xChapterNumber = int.Parse(xChapterNo);
            if (xChapterNumber == 1)
            {
                MessageBox.Show("已经是第一话");
                return;
            }
            xPageHelper.LockPage();
            xChapterNumber--;
            xMsgHandler.RegisterCallBack("ServerComicPages", NavigateToNewChapter);
            // Going back from chapter 3 uses index 1, the second path, and takes its id the same
            // way.
            xChapterId = ((App)Application.Current).XrsBooksPaths[xChapterNumber - 1].Split('_')[1].Replace(".html", "");
            xMsgHandler.SendMessage("ClientGetComicPages:" + ((App)Application.Current).XrsBooksPaths[xChapterNumber - 1]);
        }

        private void NavigateToNewChapter(object obj)
        {
            ((App)Application.Current).ComicPagesPath = (obj as string).Split('|').Skip(2).ToArray();
            Dispatcher.BeginInvoke(() =>
                                       {
                                           xPageHelper.UnlockPage();
                                           // Downloaded is passed as Flag, which the new page
                                           // reads as not downloaded, so it loads online. With no
                                           // Record it starts at page 0. OnNavigatedFrom then
                                           // drops this page from the back stack.
                                           NavigationService.Navigate(
                                        new Uri(
                                            string.Format(
                                                    "/Comic/ComicWatchPage.xaml?BookId={0}&ChapterId={1}&Downloaded={2}&Title={3}&ChapterNo={4}&CoverPath={5}",
                                                    xBookId, xChapterId, "Flag", Uri.EscapeDataString(xTitle), xChapterNumber, Uri.EscapeDataString(xCoverPath)),
                                            UriKind.RelativeOrAbsolute));
                                       });
        }

        #endregion

        #region 收藏
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            // Runs on every departure, including to the capture page and to a new chapter.
            xComicProfileHelper.UpdateProfileDoc();
            imgMain.Source = null;
            base.OnNavigatingFrom(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // When the target is another watch page, i.e. a chapter switch, this page, now on top
            // of the back stack, is removed from it.
            if (e.Uri.ToString().Contains("ComicWatchPage.xaml"))
            {
                ((App)Application.Current).RootFrame.RemoveBackEntry();
            }
            base.OnNavigatedFrom(e);
        }
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            // The favourite is keyed by the book path /comic/{id}/, and a null result shows no
            // message.
            if (xComicProfileHelper.InsertComicFavo(String.Format(@"/comic/{0}/", xBookId), xTitle, xCoverPath) != null)
            {
                MessageBox.Show("收藏成功");
            }
        }

        #endregion

        #region 横竖屏切换

        private void mniExchange_Click(object sender, RoutedEventArgs e)
        {
            // The portrait base size is 480 by 703 and the landscape size is 703 by 430. The zoom
            // scale is kept, so the next pinch continues from the last scale on the new base size.
            if (SupportedOrientations == SupportedPageOrientation.Landscape)
            {
                xOriginalWith = 480;
                xOriginalHeight = 703;
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            else
            {
                xOriginalWith = 703;
                xOriginalHeight = 430;
                SupportedOrientations = SupportedPageOrientation.Landscape;
            }
            imgMain.Width = xOriginalWith;
            imgMain.Height = xOriginalHeight;
            scvImgMain.Width = xOriginalWith;
            scvImgMain.Height = xOriginalHeight;
        }

        #endregion

        #region 跳转

        private void MenuItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The control gets the page count and the zero-based current index. Its trigger
            // returns a one-based page number, so choosing 5 loads index 4.
            JumpToControl mControl = new JumpToControl(xPagesPaths.Length, xCurrentPicIndex);
            mControl.JumpTrigger +=
                (aIndex) =>
                {
                    // A number below 1 or above the page count shows a message and leaves the
                    // current page unchanged.
                    if (aIndex < 1 || aIndex > xPagesPaths.Length)
                    {
                        Dispatcher.BeginInvoke(
                            () =>
                            {
                                MessageBox.Show("页数超出范围，请重新选择");
                            }
                            );
                        return;
                    }
                    xCurrentPicIndex = aIndex - 1;
                    LoadComicPage(xPagesPaths[xCurrentPicIndex]);
                };
            mControl.Show();
        }
        #endregion
    }
}
