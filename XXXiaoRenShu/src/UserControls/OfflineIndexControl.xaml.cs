/*
 * Tile for one book stored offline. It loads the preview picture from isolated storage, deletes
 * the book from its context menu, and on tap hands the book's picture paths and description to App
 * before opening the detail page. XrsOfflineHelper does the storage work. The parent list learns
 * of a deletion only through DeletedNodeEvent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Common;
using Microsoft.Phone.Controls;

namespace XXXiaoRenShu.UserControls
{
    public partial class OfflineIndexControl : UserControl
    {
        /// <summary>
        /// Root folder of offline books; each book has its own subfolder named by its Id.
        /// </summary>
        private string xDomain = "/OfflineDownload/XiaoRenShu";
        private string xXRSId;
        private XrsOfflineHelper xOfflineHelper;
        private readonly XiaoRenShuOfflineModel xXiaoRenShuOfflineModel;
        private System.IO.IsolatedStorage.IsolatedStorageFile xFileProvider = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
        private System.Windows.Navigation.NavigationService xNavigateServic;
        /// <summary>
        /// Raised with this control after a successful delete, so the owner can remove the tile.
        /// </summary>
        public event Action<OfflineIndexControl> DeletedNodeEvent;
        public const int ControlHeight = 230;

        public OfflineIndexControl(XiaoRenShuOfflineModel aXiaoRenShu, NavigationService aNavigate)
        {
            InitializeComponent();
            xNavigateServic = aNavigate;
            txbTitle.Text = aXiaoRenShu.Title;
            xXRSId = aXiaoRenShu.Id;
            xXiaoRenShuOfflineModel = aXiaoRenShu;
            xOfflineHelper = XrsOfflineHelper.Instance;
            // For Id "42" and PreviewImage "cover.jpg" the path is
            // "/OfflineDownload/XiaoRenShu/42/cover.jpg". FileMode.Open requires that file to
            // exist.
            string aImageFullPath = xDomain + "/" + aXiaoRenShu.Id + "/" + aXiaoRenShu.PreviewImage;
            using (var aFileStream = xFileProvider.OpenFile(aImageFullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                BitmapImage aBitmapImage = new BitmapImage();
                // The bitmap reads the stream inside the using block, before the stream is closed.
                aBitmapImage.SetSource(aFileStream);
                imgPreview.Source = aBitmapImage;
            }
            mniDeleteItem.Click += MniDeleteItemOnClick;
            this.Tap += this.OfflineIndexControl_Tap;
        }

        public void MniDeleteItemOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The event is raised only when DeleteXRSNode reports success and a handler is
            // subscribed.
            if (xOfflineHelper.DeleteXRSNode(this.xXiaoRenShuOfflineModel.Id) && this.DeletedNodeEvent != null)
            {
                this.DeletedNodeEvent(this);
            }
        }

        private void OfflineIndexControl_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Taps on books whose state is not Downloaded are ignored.
            if (this.xXiaoRenShuOfflineModel != null && this.xXiaoRenShuOfflineModel.DownloadState ==DownloadStateEnum.Downloaded)
            {
                (System.Windows.Application.Current as App).BookDescription = this.xXiaoRenShuOfflineModel.Description;

                string[] xpicPath = new string[this.xXiaoRenShuOfflineModel.Pictures.Count];
                // An empty picture list is loaded from storage and kept on the model, so later
                // taps reuse it.
                if (xpicPath.Length == 0)
                {
                    this.xXiaoRenShuOfflineModel.Pictures = this.xOfflineHelper.GetXRSPicList(this.xXRSId);
                    xpicPath = new string[this.xXiaoRenShuOfflineModel.Pictures.Count];
                }

                for (int i = 0; i < xpicPath.Length; i++)
                {
                    xpicPath[i] = this.xXiaoRenShuOfflineModel.Pictures[i].PicAddress;
                }
                (System.Windows.Application.Current as App).XrsBooksPaths = xpicPath;
                // The title is escaped, so characters such as "&" or "?" stay inside the title
                // parameter.
                xNavigateServic.Navigate(new Uri(string.Format("/XiaoRenShu/DetailPage.xaml?title={0}&id={1}",
                    Uri.EscapeDataString(xXiaoRenShuOfflineModel.Title), xXiaoRenShuOfflineModel.Id), UriKind.Relative));
            }
        }
    }
}
