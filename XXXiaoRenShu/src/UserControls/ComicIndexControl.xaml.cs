/*
 * Shows one online comic as a tappable tile that fetches the comic's chapter list from the server
 * and then opens its detail page. The constructor splits an '&'-separated string into preview URL,
 * title and book id, and the preview image is loaded from that URL when the control loads. A tap
 * locks the page, shows progress and an animation, registers OnGetComicBooksSuc for the
 * "ServerComicBooks" reply and sends "ClientGetComicBooks:" plus the book id through
 * MessageHandlerTool. The reply handler stores the description and chapter paths in App
 * properties, then restores the page and navigates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace XXXiaoRenShu.UserControls
{
    /// <summary>
    /// 漫画索引控件
    /// </summary>
    public partial class ComicIndexControl
    {
        #region 常量的定义
        public const int ControlHeight = 280;
        #endregion
        #region 成员
        private string xPreviewUrl;
        public string xChapterId;
        public string xChapterNo;

        private NavigationService xNavigate;
        private MessageHandlerTool xMsgHanlder;
        private PhoneApplicationPage xPage;

        private readonly Storyboard xStoryboard;
        private ProgressBar xProgressBar;
        #endregion


        /// <summary>
        /// 表示Xrs书籍的Id
        /// </summary>
        public string xBookId { get; private set; }


        public ComicIndexControl(string aContentString, NavigationService aNavigate, PhoneApplicationPage aPage)
        {
            InitializeComponent();
            var comicContentPartInfo = aContentString.Split('&');

            xMsgHanlder = MessageHandlerTool.Instance;
            this.xNavigate = aNavigate;
            xPage = aPage;
            // With fewer than three parts the constructor returns here, leaving the storyboard and
            // progress bar unset and the Loaded and Tap handlers unattached.
            if (comicContentPartInfo.Length < 3)
            {
                return;
            }
            xStoryboard = Resources["IndexScale"] as Storyboard;
            xProgressBar = new ProgressBar() { IsIndeterminate = true };



            xPreviewUrl = comicContentPartInfo[0];
            this.txbTitle.Text = comicContentPartInfo[1];
            xBookId = comicContentPartInfo[2];

            Loaded += OnLoaded;
            Tap += OnTap;
        }

        private void OnTap(object sender, System.Windows.Input.GestureEventArgs gestureEventArgs)
        {
            xPage.IsEnabled = false;
            xPage.ApplicationBar.IsVisible = false;
            if (!LayoutRoot.Children.Contains(xProgressBar))
            {
                LayoutRoot.Children.Add(xProgressBar);
            }
            xStoryboard.Begin();
            GetBookInfoFromRemote(null);
        }


        private void OnGetComicBooksSuc(object obj)
        {
            // The reply is '|'-separated: part 2 is the book description and part 3 an
            // '&'-separated list of chapter ids.
            string[] result = (obj as string).Split('|');

            string aChapterFormat = "{0}/list_{1}.html";
            //获取漫画章节Id
            string[] aChapter = result[3].Split('&');
            string[] aChapterGotten = new string[aChapter.Length];
            // Each chapter id becomes a path under the book id; e.g. book "12" and chapter "3"
            // give "12/list_3.html".
            for (int i = 0; i < aChapter.Length; i++)
            {
                aChapterGotten[i] = string.Format(aChapterFormat, xBookId, aChapter[i]);
            }


            //为漫画章节Id集赋值 
            (Application.Current as App).BookDescription = result[2];
            (Application.Current as App).XrsBooksPaths = aChapterGotten;

                    // Page state, layout changes and navigation are queued on the control's
                    // dispatcher instead of running directly inside the reply handler.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        xPage.IsEnabled = true;
                        xPage.ApplicationBar.IsVisible = true;
                        if (LayoutRoot.Children.Contains(xProgressBar))
                        {
                            LayoutRoot.Children.Remove(xProgressBar);
                        }
                        // Title and preview URL are escaped so characters such as '&' or '?' in
                        // them cannot split the query string; Downloaded is "No".
                        xNavigate.Navigate(new Uri(string.Format("/Comic/ComicDetailPage.xaml?BookId={0}&Title={1}&CoverPath={2}&Downloaded={3}",
                                xBookId, Uri.EscapeDataString(txbTitle.Text),
                                Uri.EscapeDataString(xPreviewUrl), "No"), UriKind.RelativeOrAbsolute));
                    }
                        );
        }


        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            imgPreview.Source = new BitmapImage(new Uri(xPreviewUrl, UriKind.RelativeOrAbsolute));
        }


        public void GetBookInfoFromRemote(Action<object> aSuccessCallBack)
        {
            // A null callback selects the built-in handler that updates App and navigates, while a
            // caller-supplied callback replaces it entirely. Registration happens before the send
            // so the handler is in place when the reply arrives.
            if (aSuccessCallBack == null)
            {
                xMsgHanlder.RegisterCallBack("ServerComicBooks", OnGetComicBooksSuc, null);
            }
            else
            {
                xMsgHanlder.RegisterCallBack("ServerComicBooks", aSuccessCallBack, null);
            }
            xMsgHanlder.SendMessage("ClientGetComicBooks:" + xBookId);
        }
    }
}
