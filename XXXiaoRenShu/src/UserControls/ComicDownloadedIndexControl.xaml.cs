/*
 * Shows one downloaded comic chapter as a tappable tile that opens its stored pages. The
 * constructor splits an '&'-separated string into preview path, title, book id, chapter number and
 * chapter id. On load, the preview image is read from offline storage and the title is replaced
 * with chapter-number text. A tap locks the page, shows a progress bar and animation, copies the
 * chapter's picture addresses into App.ComicPagesPath, then navigates to the watch page. Deleting
 * raises DeletedFinishedEvent only when the offline helper reports success.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Resources;
using ComicHelper;
using Common;
using Microsoft.Phone.Controls;
using System.Collections.Generic;

namespace XXXiaoRenShu.UserControls
{
    public partial class ComicDownloadedIndexControl
    {
        #region 常量的定义
        public const int ControlHeight = 280;
        #endregion
        #region 成员
        private string xPreviewUrl;
        public string xChapterId;
        public string xChapterNo;
        private ComicOfflineHelper xComicOfflineHelper;   
        private NavigationService xNavigate;
        private PhoneApplicationPage xPage;

        private readonly Storyboard xStoryboard;
        private ProgressBar xProgressBar;
        private Panel xParentContainer;
        #endregion

        public event Action<ComicDownloadedIndexControl> DeletedFinishedEvent;
        /// <summary>
        /// 表示Xrs书籍的Id
        /// </summary>
        public string xBookId { get; private set; }
        public ComicDownloadedIndexControl(string aContentString, NavigationService aNavigate, PhoneApplicationPage aPage, Panel aParentContainer)
        {
            InitializeComponent();
            var comicContentPartInfo = aContentString.Split('&');
            
            this.xNavigate = aNavigate;
            xPage = aPage;
            // With fewer than five parts the constructor returns here, so the storyboard, progress
            // bar, helper and parent stay unset and the Loaded and Tap handlers are never
            // attached.
            if (comicContentPartInfo.Length < 5)
            {
                return;
            }

            xStoryboard = Resources["IndexScale"] as Storyboard;
            xProgressBar = new ProgressBar() { IsIndeterminate = true };

            xComicOfflineHelper = ComicOfflineHelper.Instance;
            xParentContainer = aParentContainer;

            xPreviewUrl = comicContentPartInfo[0];
            // This title is temporary: OnLoaded overwrites it with the chapter-number text.
            this.txbTitle.Text = comicContentPartInfo[1];
            xBookId = comicContentPartInfo[2];
            xChapterNo = comicContentPartInfo[3];
            xChapterId = comicContentPartInfo[4];
            

            Loaded += OnLoaded;
            Tap += OnTap;
        }


        private void OnTap(object sender, System.Windows.Input.GestureEventArgs gestureEventArgs)
        {
            xPage.IsEnabled = false;
            xPage.ApplicationBar.IsVisible = false;
            // The Contains check keeps the same progress bar from being added to the layout twice.
            if (!LayoutRoot.Children.Contains(xProgressBar))
            {
                LayoutRoot.Children.Add(xProgressBar);
            }
            xStoryboard.Begin();
            // The lookup below runs synchronously, so the page is re-enabled and navigation starts
            // before this handler returns.
            GetBookInfoFromLocal(this.xBookId, this.xChapterNo);
        }
        
        
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            BitmapSource bitmapSource = new BitmapImage();
            // The preview path names a file in offline storage, so the image is built from a
            // stream rather than from a URL.
            bitmapSource.SetSource(ComicOfflineHelper.Instance.GetPicFileStream(xPreviewUrl));
        
            imgPreview.Source = bitmapSource;
            this.txbTitle.Text = string.Format("第{0}话",this.xChapterNo);
        }


        internal void GetBookInfoFromLocal(string aBookId, string aChapterNo)
        {
            ComicChapterOfflineModel aChapterModel = ComicOfflineHelper.Instance.GetChapterModel(aBookId, aChapterNo);
            // The chapter id is replaced with the one in the stored model, so navigation and any
            // later deletion use the stored id rather than the parsed one.
            xChapterId = aChapterModel.ChapterId;
            List<string> aPagesArray = new List<string>();
            foreach (var aOffLineModelItem in aChapterModel.Pictures)
            {
                aPagesArray.Add(aOffLineModelItem.PicAddress);
            }
            (Application.Current as App).ComicPagesPath = aPagesArray.ToArray();

            xPage.IsEnabled = true;
            xPage.ApplicationBar.IsVisible = true;
            if (LayoutRoot.Children.Contains(xProgressBar))
            {
                LayoutRoot.Children.Remove(xProgressBar);
            }
            // Downloaded is passed as "True", while Title and CoverPath are left empty.
            xNavigate.Navigate(new Uri((string.Format("/Comic/ComicWatchPage.xaml?BookId={0}&ChapterId={1}&Downloaded={2}&Title={3}&ChapterNo={4}&CoverPath={5}",
xBookId, xChapterId, "True", "", xChapterNo, ""))
, UriKind.RelativeOrAbsolute));
        }


        public void mniDeleteItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Listeners are notified only when the helper returns true, so a failed deletion
            // raises no event.
            if (xComicOfflineHelper.DeleteComicChapterNode(xBookId,xChapterId))
            {
                if (DeletedFinishedEvent != null)
                {
                    DeletedFinishedEvent(this);
                }
            }
        }
    }
}
