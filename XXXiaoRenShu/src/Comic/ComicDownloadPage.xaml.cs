/*
 * Downloads one comic chapter in the background and shows progress. OnLoaded reads the chapter
 * from the query string and the page paths from the app, then starts a BackgroundWorker that hands
 * everything to the shared offline helper. The helper reports each saved image, each failed image
 * and the end of the run through three callbacks set in the constructor. Those callbacks marshal
 * to the dispatcher before they touch the counters or controls. Screen idle detection is turned
 * off while the page is shown and turned back on when the run ends or the page is left.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using XXXiaoRenShu;
using System.Windows.Media.Imaging;
using ComicHelper;

using Common;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;

namespace XXXiaoRenShu.Comic
{
    public partial class ComicDownloadPage
    {
        /// <summary>
        /// Changed only inside dispatcher callbacks, so only the UI thread updates the success and
        /// fail counts.
        /// </summary>
        private int xSuccessDownloadedCount;

        private int xFailDownloadedCount;

        private string xBookId;

        private string xChapterId;

        private string[] xPagesPaths;

        private string xTitle;

        private string xChapterNo;

        private string xCoverPath;

        private ComicOfflineHelper xComicOfflineHelper;

        private BackgroundWorker xWorker;

        /// <summary>
        /// One bitmap reused for every saved page preview and refilled by each ImageSaved call.
        /// </summary>
        private BitmapSource xBitmapSource;

        public ComicDownloadPage()
        {
            InitializeComponent();
            this.xComicOfflineHelper = ComicOfflineHelper.Instance;
            // Plain assignment, not +=, so a new page instance replaces the singleton helper's
            // callbacks from any earlier instance.
            this.xComicOfflineHelper.DownloadedComicFinishEvent = DownloadedComicFinish;
            this.xComicOfflineHelper.DownloadComicPicErrorEvent = DownloadComicPicError;
            this.xComicOfflineHelper.ImageSavedEvent = ImageSaved;
            this.xWorker = new BackgroundWorker();
            this.xBitmapSource = new BitmapImage();
            // Allows OnNavigatedFrom to call CancelAsync; the worker itself is passed into
            // DownloadComic with the chapter data.
            this.xWorker.WorkerSupportsCancellation = true;
            this.xWorker.DoWork += WorkerOnDoWork;
            Loaded += OnLoaded;
        }

        private void DownloadComicPicError()
        {
            base.Dispatcher.BeginInvoke(() =>
            {
                this.xFailDownloadedCount++;
                // Clears the preview so the last good page is not left on screen after a failure.
                this.imgMain.Source = null;
                this.txbFailCount.Text = this.xFailDownloadedCount.ToString();
            });
        }

        private void ImageSaved(string aSavedPath)
        {
            base.Dispatcher.BeginInvoke(() =>
            {
                this.xSuccessDownloadedCount++;
                // The source is cleared before the shared bitmap is refilled from the saved file,
                // and the stream is disposed once SetSource has returned.
                this.imgMain.Source = null;
                using (var mStream = this.xComicOfflineHelper.GetPicFileStream(aSavedPath))
                {
                    this.xBitmapSource.SetSource(mStream);
                }
                this.imgMain.Source = this.xBitmapSource;
                this.txtSuccessCount.Text = this.xSuccessDownloadedCount.ToString();
            });
        }

        private void DownloadedComicFinish(bool b)
        {
            // Cleared by OnLoaded when a run starts and set here at the end, whether b reports
            // success or failure.
            GlobalHelper.DownloadedChapterId = this.xChapterId;
            base.Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show(b ? "下载完成！" : "下载失败！");
                });
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        private void WorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
			var app = Application.Current as App;
			// Runs on the worker thread; app.BookDescription is read at the moment the run starts.
			this.xComicOfflineHelper.DownloadComic(this.xBookId, this.xChapterId, this.xChapterNo, this.xPagesPaths, this.xTitle, app.BookDescription, this.xCoverPath, this.xWorker); 
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The QueryString indexer throws on a missing key, so BookId and ChapterId, and later
            // Title, ChapterNo and CoverPath, must be in the URI.
            this.xBookId = NavigationContext.QueryString["BookId"];
            this.xChapterId = NavigationContext.QueryString["ChapterId"];
            // Loaded fires again when the page is shown again: a run that is still going, or a
            // chapter already stored in full, is not started again.
            if (this.xWorker.IsBusy || this.xComicOfflineHelper.CheckDownload(this.xBookId, this.xChapterId) == DownloadStateEnum.Downloaded)
            {
                return;
            }
            GlobalHelper.DownloadedChapterId = "";
            this.xTitle = NavigationContext.QueryString["Title"];
            this.xChapterNo = NavigationContext.QueryString["ChapterNo"];
            this.xCoverPath = NavigationContext.QueryString["CoverPath"];
            // The page list comes from App rather than from the query string, and its length is
            // shown as the total.
            this.xPagesPaths = (Application.Current as App).ComicPagesPath;
            this.txbTotalCount.Text = this.xPagesPaths.Length.ToString();
            this.xWorker.RunWorkerAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Only requests cancellation; this method does not wait for the run to stop.
            this.xWorker.CancelAsync();
            this.imgMain.Source = null;
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Keeps the phone from locking on user idle while the download page is shown.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            base.OnNavigatedTo(e);
        }
    }
}
