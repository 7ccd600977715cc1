/*
 * Tile for one book in an online list. A tap locks the owning page, shows a progress bar and plays
 * the IndexScale animation. It then takes the book's picture paths from offline storage when the
 * book is fully downloaded, or else from the server through MessageHandlerTool. Both routes store
 * the paths and description in App and end in GoToDetailPage. That method unlocks the page and
 * either opens the detail page or, when the constructor flag is set, passes the downloaded flag to
 * NavigateRequestEvent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Common;
using Microsoft.Phone.Controls;

namespace XXXiaoRenShu
{
    public partial class XiaoRenShuIndexControl : UserControl
    {
        /// <summary>
        /// Prefix for PreviewImg, whose value is appended to it to form an absolute URI.
        /// </summary>
        private const string xDOMAIN = "http://www.picbooks.example";

        private string xImgPreview;
        private BitmapImage xBitmap;
        private readonly MessageHandlerTool xMsgHdlTool;
        private readonly NavigationService xNavigateServic;
        private readonly PhoneApplicationPage xContainer;
        private readonly System.Windows.Media.Animation.Storyboard xStoryboard;

        private ProgressBar xProgressBar;
        private XrsOfflineHelper xOfflineHelper;
        private bool xIsGoToXrsPage;

        /// <summary>
        /// Public delegate field, used only when the constructor flag is true.
        /// </summary>
        public Action<bool, NavigationService> NavigateRequestEvent;

        /// <summary>
        /// aFlag chooses between navigating to the detail page and raising NavigateRequestEvent.
        /// </summary>
        public XiaoRenShuIndexControl(NavigationService aNavigateServic, PhoneApplicationPage aPage,bool aFlag = false)
        {
            InitializeComponent();
            xOfflineHelper = XrsOfflineHelper.Instance;
            xMsgHdlTool = MessageHandlerTool.Instance;
            xNavigateServic = aNavigateServic;
            // Looked up once from this control's resources and started on every tap.
            xStoryboard = (System.Windows.Media.Animation.Storyboard)this.Resources["IndexScale"];
            xProgressBar = new ProgressBar { IsIndeterminate = true };
            xContainer = aPage;
            this.xIsGoToXrsPage = aFlag;
        }

        public string BookId { get; set; }

        public string Title
        {
            get
            {
                return txtTitle.Text;
            }
            set
            {
                txtTitle.Text = value;
            }
        }

        public string PreviewImg
        {
            get { return xImgPreview; }
            set
            {
                xImgPreview = value;
                // For the value "/img/a.jpg" the bitmap loads from the domain constant followed by
                // "/img/a.jpg".
                xBitmap = new BitmapImage(new Uri(xDOMAIN + xImgPreview));
                imgPreview.Source = xBitmap;
            }
        }

        public void GetBookInfoFromRemote()
        {
            // The callback is registered before the request goes out. Its result is an object
            // array of paths, description, title and id. It is handled through the Dispatcher
            // because it touches App and the page.
            xMsgHdlTool.RegisterCallBack(
                "ServerXiaoRenShuPics",
                (obj) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        object[] xResultParameters = obj as object[];
                        AppendXrsInfoToGlobal(xResultParameters[0] as string[], xResultParameters[1] as string);
                        GoToDetailPage(xResultParameters[2].ToString(), xResultParameters[3].ToString(),false);
                    });
                }, null);
            // The request is the text "ClientGetXiaoRenShu:" followed by BookId, for example
            // "ClientGetXiaoRenShu:12".
            xMsgHdlTool.SendMessage("ClientGetXiaoRenShu:" + BookId);
        }

        public void GetBookInfoFromLocal(XiaoRenShuOfflineModel aXrsOfflineModel)
        {
            string[] xPicPaths = new string[aXrsOfflineModel.Pictures.Count];
            // An empty picture list is loaded from storage by BookId and kept on the model, so
            // later taps reuse it.
            if (xPicPaths.Length == 0)
            {
                aXrsOfflineModel.Pictures = xOfflineHelper.GetXRSPicList(BookId);
                xPicPaths = new string[aXrsOfflineModel.Pictures.Count];
            }
            for (int i = 0; i < xPicPaths.Length; i++)
            {
                xPicPaths[i] = aXrsOfflineModel.Pictures[i].PicAddress;
            }

            AppendXrsInfoToGlobal(xPicPaths, aXrsOfflineModel.Description);
            GoToDetailPage(aXrsOfflineModel.Title, aXrsOfflineModel.Id,true);
        }

        private void AppendXrsInfoToGlobal(string[] aPicPaths, string aDescription)
        {
            (Application.Current as App).XrsBooksPaths = aPicPaths;
            (Application.Current as App).BookDescription = aDescription;
        }

        private void GoToDetailPage(string aTitle, string aId,bool aIsDownload)
        {
            // Undoes what grid_Tap did: it enables the page, removes the progress bar and shows
            // the app bar again.
            xContainer.IsEnabled = true;
            if (LayoutRoot.Children.Contains(xProgressBar))
            {
                LayoutRoot.Children.Remove(xProgressBar);
            }
            if (xContainer.ApplicationBar != null)
            {
                xContainer.ApplicationBar.IsVisible = true;
            }


            // With the flag off the detail page opens directly, and aIsDownload is not used.
            if (!this.xIsGoToXrsPage)
            {
                xNavigateServic.Navigate(new Uri(string.Format("/XiaoRenShu/DetailPage.xaml?title={0}&id={1}", Uri.EscapeDataString(aTitle), aId), UriKind.Relative));
                return;
            }
            if (this.NavigateRequestEvent != null)
            {
                this.NavigateRequestEvent(aIsDownload, this.xNavigateServic);
            }
        }

        private void grid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The page is disabled so further taps cannot start a second load until GoToDetailPage
            // enables it.
            xContainer.IsEnabled = false;
            // The bar is added only if absent, so repeated taps never add it twice.
            if (!LayoutRoot.Children.Contains(xProgressBar))
            {
                LayoutRoot.Children.Add(xProgressBar);
            }
            xStoryboard.Begin();
            XiaoRenShuOfflineModel xOfflineModel = this.CheckIfDownloaded(this.BookId);
            if (xOfflineModel != null)
            {
                this.GetBookInfoFromLocal(xOfflineModel);
                return;
            }
            // The app bar is hidden only on the server route; the local route shows it again at
            // once.
            if (xContainer.ApplicationBar != null)
            {
                xContainer.ApplicationBar.IsVisible = false;
            }
            this.GetBookInfoFromRemote();
        }

        /// <summary>
        /// Looks up this control's BookId. Returns the model only when its state is Downloaded,
        /// otherwise null so the caller fetches from the server.
        /// </summary>
        public XiaoRenShuOfflineModel CheckIfDownloaded(string aId)
        {
            XiaoRenShuOfflineModel xresult = xOfflineHelper.GetXRSOffineModel(this.BookId);
            if (xresult != null && xresult.DownloadState == DownloadStateEnum.Downloaded)
            {
                return xresult;
            }
            return null;
        }
    }
}
