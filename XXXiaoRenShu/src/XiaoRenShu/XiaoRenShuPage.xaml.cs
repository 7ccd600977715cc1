/*
 * Reader page for one picture book. It reads the page list from App.XrsBooksPaths, takes
 * downloaded, id, title and an optional page from the query string, and shows one picture at a
 * time, loaded from offline storage or from the web. Horizontal swipes on the image move between
 * pages, and an app bar offers jump, save to the media library and capture. Every page change
 * writes the zero-based index to XrsProfileHelper, which saves its document when the page is left.
 * Swipe handlers are detached while a prompt is open and reattached when it closes.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Common;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu
{
    public partial class XiaoRenShuPage : PhoneApplicationPage
    {
        /// <summary>
        /// Prefix added to relative picture addresses when the book is read online.
        /// </summary>
        private const string xPIC_DOMAIN = "http://www.picbooks.example";
        private bool xIsDownload;
        /// <summary>
        /// Zero-based index into xXiaoRenShuPaths of the picture on screen.
        /// </summary>
        private int xCurrentPicIndex;
        private string xCurrentPicAdd = string.Empty;
        private string xId = string.Empty;
        private string xTitle = string.Empty;
        private  string[] xXiaoRenShuPaths;
        /// <summary>
        /// Start and stop points of the current swipe; only their X values decide the direction.
        /// </summary>
        private Point xMoveStartPoint = new Point(0, 0);
        private Point xMoveStopPoint = new Point(0, 0);
        private XrsOfflineHelper xOfflineHelper;
        private XrsProfileHelper xXrsProfileHelper = XrsProfileHelper.Instance;
        /// <summary>
        /// Set before opening the capture page, so the next Loaded restores the picture instead of
        /// reinitialising the page.
        /// </summary>
        private bool xIsFromCapture;

        public XiaoRenShuPage()
        {
            InitializeComponent();
            xOfflineHelper = XrsOfflineHelper.Instance;
            Loaded += new RoutedEventHandler(XiaoRenShu_Loaded);

            // Read once here, so the page sees the paths stored in App before it was created.
            xXiaoRenShuPaths = (Application.Current as App).XrsBooksPaths;
        }

        /// <summary>
        /// A downloaded book uses stored addresses as they are. Online, "/p/1.jpg" becomes the
        /// domain constant followed by "/p/1.jpg".
        /// </summary>
        private string CurrentPicAdd
        {
            get
            {
                if (xIsDownload)
                {
                    return xCurrentPicAdd;
                }
                return xPIC_DOMAIN + xCurrentPicAdd;
            }
            set { xCurrentPicAdd = value; }
        }

        private BitmapImage CurrentBitmap { get; set; }

        private void BindImageManipulationHandler()
        {
            this.mainImage.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(mainImage_ManipulationCompleted);
            this.mainImage.ManipulationStarted += new EventHandler<ManipulationStartedEventArgs>(mainImage_ManipulationStarted);
        }

        private void UnBindImageManipulationHandler()
        {
            this.mainImage.ManipulationCompleted -= mainImage_ManipulationCompleted;
            this.mainImage.ManipulationStarted -= mainImage_ManipulationStarted;
        }

        private void XiaoRenShu_Loaded(object sender, RoutedEventArgs e)
        {
            #region 从截图页面跳转而来时
            // On return from capture the index is turned back into a one-based page number for
            // JumpToPage; at index 0 the picture still on screen is kept. Leaving early also skips
            // BindImageManipulationHandler, so the swipe handlers are not added a second time and
            // a swipe still turns only one page.
            if (this.xIsFromCapture)
            {
                this.xIsFromCapture = false;
                if (xCurrentPicIndex == 0)
                    return;
                JumpToPage(xCurrentPicIndex + 1);
                return;
            }
            #endregion
            if (xXiaoRenShuPaths != null && xXiaoRenShuPaths.Length > 0)
            {
                #region Handling variable
                // When paths are present, the query must carry downloaded, id and title.
                xIsDownload = NavigationContext.QueryString["downloaded"] == "True";
                xId = NavigationContext.QueryString["id"];
                xTitle = NavigationContext.QueryString["title"];
                #endregion
            }
            else
            {
                MessageBox.Show("获取小人书地址出错!");
                NavigationService.GoBack();
                return;
            }
            // A first visit creates the reading record with the current index, which is 0 on a
            // fresh page.
            if ((xXrsProfileHelper.GetXrsRecord(xId)) == null)
            {
                xXrsProfileHelper.InsertXrsRecord(xId, xCurrentPicIndex.ToString(), xTitle);
            }

            //如果在小人书手机中没有找到页码则默认跳转到第一页开始
            if (NavigationContext.QueryString.ContainsKey("page") && int.TryParse(NavigationContext.QueryString["page"], out xCurrentPicIndex)
                && xCurrentPicIndex >= 1 && xCurrentPicIndex <= xXiaoRenShuPaths.Length)
            {
                // "page" is one-based, e.g. page=5 shows index 4. A failed parse or a page outside
                // the book opens the first page, and BindBitmapImage(0) resets xCurrentPicIndex.
                JumpToPage(xCurrentPicIndex);
            }
            else
            {
                BindBitmapImage(0);
            }


            BindImageManipulationHandler();
        }

        private void NextXiaoRenShuPic()
        {
            // On the last picture the index stays and a message is shown. For example, with 10
            // paths index 9 does not advance.
            if (xCurrentPicIndex + 1 == xXiaoRenShuPaths.Length)
            {
                MessageBox.Show("已经到最后一页");
                return;
            }
            xCurrentPicIndex++;
            BindBitmapImage(xCurrentPicIndex);
        }

        private void mainImage_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // ManipulationOrigin is where the swipe began; the stop point adds the total translation.
            xMoveStopPoint = new Point(e.ManipulationOrigin.X + e.TotalManipulation.Translation.X,
                                       e.ManipulationOrigin.Y + e.TotalManipulation.Translation.Y);
            // A leftward swipe, or one with no horizontal movement, goes to the next picture; a
            // rightward one goes back.
            MoveDirection aDirection = CheckHorizonMoveDirection(xMoveStartPoint, xMoveStopPoint);
            if (aDirection == MoveDirection.Left)
            {
                NextXiaoRenShuPic();
            }
            else
            {
                PreviewXiaoRenShuPic();
            }
        }

        private void PreviewXiaoRenShuPic()
        {
            // At index 0 the index stays and a message is shown.
            if (xCurrentPicIndex - 1 < 0)
            {
                MessageBox.Show("已经到第一页");
                return;
            }
            xCurrentPicIndex--;
            BindBitmapImage(xCurrentPicIndex);
        }

        private void mainImage_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            xMoveStartPoint = e.ManipulationOrigin;
        }


        /// <summary>
        /// Start X 100 and stop X 40 give -60, so Left; a difference of 0 also gives Left.
        /// </summary>
        private MoveDirection CheckHorizonMoveDirection(Point aStartPoint, Point aStopPoint)
        {
            if (aStopPoint.X - aStartPoint.X > 0)
            {
                return MoveDirection.Right;
            }
            return MoveDirection.Left;
        }

        /// <summary>
        /// Every page change passes through here. It sets the index, resolves the address through
        /// CurrentPicAdd, shows the bitmap and writes the index to the reading record.
        /// </summary>
        private void BindBitmapImage(int aCurrentIndex)
        {
            xCurrentPicIndex = aCurrentIndex;
            CurrentPicAdd = xXiaoRenShuPaths[xCurrentPicIndex];

            CurrentBitmap = BindAddressToBitmapImage(xId, CurrentPicAdd);
            mainImage.Source = CurrentBitmap;
            xXrsProfileHelper.UpdateXrsRecord(this.xId, this.xCurrentPicIndex.ToString());
        }

        /// <summary>
        /// Returns null for an empty address or a missing offline stream, which leaves the image
        /// blank. Offline pictures are read from the stream before it is disposed. Online ones get
        /// an absolute URI and load from the network.
        /// </summary>
        private BitmapImage BindAddressToBitmapImage(string aId, string aAddress)
        {
            var aResult = new BitmapImage();
            if (string.IsNullOrEmpty(aAddress))
            {
                aResult = null;
            }
            else if (xIsDownload)
            {
                using (Stream aStream = xOfflineHelper.GetPicFileStream(aId, aAddress))
                {
                    if (aStream != null)
                    {
                        aResult.SetSource(aStream);
                    }
                    else
                    {
                        aResult = null;
                    }
                }
            }
            else
            {
                aResult = new BitmapImage(new Uri(aAddress, UriKind.Absolute));
            }
            return aResult;
        }

        private void JumpToPage(int aPageNumber)
        {
            // Page numbers are one-based. With 10 pictures, page 1 shows index 0 and page 10 shows
            // index 9, while 0 or 11 shows a message and keeps the current picture.
            aPageNumber--;
            if (aPageNumber < 0 || aPageNumber >= xXiaoRenShuPaths.Length)
            {
                MessageBox.Show("数字超出小人书页数范围");
                return;
            }
            BindBitmapImage(aPageNumber);
        }

        private void appbar_capture_Click(object sender, EventArgs e)
        {
            (Application.Current as App).CaptureBitmap = mainImage.Source as BitmapSource;
            this.xIsFromCapture = true;
            NavigationService.Navigate(new Uri("/CapturePage.xaml", UriKind.Relative));
        }

        private void appbar_save_Click(object sender, EventArgs e)
        {
            // Swipes are detached while the prompt is open and reattached in Completed, whether it
            // is confirmed or cancelled.
            UnBindImageManipulationHandler();

            InputPrompt getAlbumName = new InputPrompt();
            getAlbumName.Title = "保存图片";
            getAlbumName.Message = "请输入一个图片名称：";
            // The default name is the current date and time with "/", ":" and spaces removed, plus
            // ".jpg".
            getAlbumName.Value = DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "") + ".jpg";
            getAlbumName.IsCancelVisible = true;
            getAlbumName.Completed += (o, args) =>
            {
                // A page whose picture is missing has no source and nothing to save.
                if (args.PopUpResult == PopUpResult.Ok && mainImage.Source != null)
                {
                    MediaLibrary mediaLibrary = new MediaLibrary();
                    var aBitmap = new WriteableBitmap(mainImage.Source as BitmapSource);
                    MemoryStream stream = new MemoryStream();
                    // The picture is encoded as a 1024 by 768 JPEG at quality 100. The stream is
                    // rewound so SavePicture reads it from the start.
                    aBitmap.SaveJpeg(stream, 1024, 768, 0, 100);
                    stream.Seek(0, SeekOrigin.Begin);
                    mediaLibrary.SavePicture(args.Result, stream);
                    stream.Close();
                    MessageBox.Show("保存成功");
                }
                BindImageManipulationHandler();
            };
            getAlbumName.Show();
        }

        private void appbar_jumptopage_Click(object sender, EventArgs e)
        {
            // Swipes are detached while the jump control is open. JumpTrigger reattaches them, and
            // a value of -1 leaves the page unchanged.
            this.UnBindImageManipulationHandler();
            JumpToControl aJumpToControl = new JumpToControl(this.xXiaoRenShuPaths.Length, this.xCurrentPicIndex);
            aJumpToControl.JumpTrigger += (x) =>
            {
                // JumpToPage keeps xCurrentPicIndex when x is outside the book.
                if (x != -1)
                {
                    JumpToPage(x);
                }
                this.BindImageManipulationHandler();
            };
            aJumpToControl.Show();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Persists the reading records through UpdateProfileDoc each time the page is left,
            // including the trip to the capture page.
            xXrsProfileHelper.UpdateProfileDoc();
            base.OnNavigatedFrom(e);
        }
    }
}
