/*
 * Downloads the pictures of one book for offline reading and shows progress while it runs. The
 * picture paths come from App.XrsBooksPaths, and the book id and title come from the query string.
 * imgPreview's Loaded handler starts a BackgroundWorker that runs XrsOfflineHelper.DownloadXRS.
 * The shared helper reports back through three delegates set in the constructor: one per saved
 * image, one per failed image and one when the run ends. After a full success, the finish handler
 * replaces App.XrsBooksPaths with the stored local addresses. Idle detection is off while the page
 * is shown and is turned back on when the run ends or the user leaves.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;
using System.Threading;
using Common;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace XXXiaoRenShu
{
    public partial class DownloadPage : PhoneApplicationPage
    {
        private string[] xPathList;
        private XrsOfflineHelper xOfflineHelper;
        private string xId;
        private string xTitle;
        private string xDescription;
        /// <summary>
        /// Counters fed by the helper's callbacks; they start at zero for each page instance.
        /// </summary>
        private int xCurrentDownloaded;
        private int xSuccess;
        private int xFail;
        private BackgroundWorker xBackgroundWorker;
        private BitmapImage xCurrentImage;
        private ManualResetEvent mConcelDownloadSync;
        public DownloadPage()
        {
            InitializeComponent();
            mConcelDownloadSync=new ManualResetEvent(false);
            xPathList = (Application.Current as App).XrsBooksPaths;
            xOfflineHelper = XrsOfflineHelper.Instance;
            xCurrentImage = new BitmapImage();
            // The helper is one shared instance, so these assignments replace whatever handlers
            // were set on it before.
            xOfflineHelper.ImageSavedEvent = OnImageSaved;
            xOfflineHelper.DownloadXrsPicErrorEvent = OnDownloadedXrsError;
            xDescription = (Application.Current as App).BookDescription;
            imgPreview.Loaded += imgPreview_Loaded;
            xBackgroundWorker = new BackgroundWorker();
            xBackgroundWorker.WorkerSupportsCancellation = true;
            // The worker itself is handed to DownloadXRS, since CancelAsync only sets that
            // worker's CancellationPending flag.
            xBackgroundWorker.DoWork += (sender, args) => xOfflineHelper.DownloadXRS(xId,xPathList,xTitle,xDescription, sender as BackgroundWorker);
            xOfflineHelper.DownloadedXrsFinishEvent = OnDownloadedXrsFinish;
        }

        private void OnImageSaved(string aImagePath)
        {
            // The counters are raised on the calling thread before the UI update is queued, so the
            // text shows their values at the time the dispatcher runs.
            xCurrentDownloaded++;
            xSuccess++;
            Dispatcher.BeginInvoke(new Action<string>(aPath =>
                                                        {
                                                            txbDownloadedCount.Text = xCurrentDownloaded.ToString();
                                                            txtSuccessCount.Text = xSuccess.ToString();
                                                            // A single BitmapImage is reused for every preview,
                                                            // and the stream is closed right after SetSource.
                                                            using (var aStream = xOfflineHelper.GetPicFileStream(aPath))
                                                            {
                                                                xCurrentImage.SetSource(aStream);
                                                            }
                                                            imgPreview.Source = xCurrentImage;
                                                       }),aImagePath);
        }

        private void OnDownloadedXrsFinish(bool aDownloadResult)
        {
            Dispatcher.BeginInvoke(() =>
                                       {
                                           if (aDownloadResult)
                                           {
                                               // Rebuilds the path list from the stored model. If
                                               // the model holds no pictures, GetXRSPicList is
                                               // asked for them and the array is sized again.
                                               var aModel = xOfflineHelper.GetXRSOffineModel(xId);
                                               var paths = new string[aModel.Pictures.Count];
                                               if (paths.Length == 0)
                                               {
                                                    aModel.Pictures = xOfflineHelper.GetXRSPicList(xId);
                                                   paths = new string[aModel.Pictures.Count];
                                               } 
                                               for (int i = 0; i < paths.Length; i++)
                                               {
                                                   paths[i] = aModel.Pictures[i].PicAddress;
                                               }
                                               (Application.Current as App).XrsBooksPaths = paths;
                                                  MessageBox.Show("下载完毕");
                                               txbDownloadStatu.Text = "下载完成";
                                           }
                                           else
                                           {
                                               MessageBox.Show("部分图片未下载完成");
                                               txbDownloadStatu.Text = "部分下载";
                                           }
                                       });
            // These run on the caller's thread and do not wait for the queued UI update.
            mConcelDownloadSync.Set();
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
        }

        private void OnDownloadedXrsError()
        {
            Dispatcher.BeginInvoke(()=>
                                       {
                                           // The fail counter changes on the UI thread, unlike the
                                           // success counters in OnImageSaved.
                                           xFail++;
                                           txbFailCount.Text = xFail.ToString();
                                       });
        }

        private void imgPreview_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a query string with exactly three parameters starts a download; Id and Title
            // are two of them.
            if (NavigationContext.QueryString.Count == 3)
            {
                xId = NavigationContext.QueryString["Id"];
                xTitle = NavigationContext.QueryString["Title"];
                // Loaded fires again when the page is shown again: a run that is still going, or a
                // book already stored in full, is not started again.
                if (xBackgroundWorker.IsBusy || xOfflineHelper.CheckDownload(xId) == DownloadStateEnum.Downloaded)
                {
                    return;
                }
                // The total is the length of the path list taken in the constructor.
                txbTotalCount.Text = xPathList.Length.ToString();
                xBackgroundWorker.RunWorkerAsync();
            }
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Only requests cancellation; the back navigation goes ahead without waiting for the
            // worker.
            xBackgroundWorker.CancelAsync();
            base.OnBackKeyPress(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Keeps the phone from locking for idleness while a download runs on this page.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            base.OnNavigatedTo(e);
        }
    }
}
