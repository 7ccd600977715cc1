/*
 * Shows one picture book: its title, a preview, the cleaned description and a link for each page,
 * with buttons to read it or download it. OnLoaded takes the title and id from the query string
 * and the description and page paths from App. It then asks the offline helper for the download
 * state and sets the download button from that state. The button's IsEnabled then doubles as the
 * downloaded flag sent to the reader page. The preview comes from stored files only when the book
 * is fully downloaded and from the site otherwise.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using System;
using System.Windows.Controls;
using Common;
using XXXiaoRenShu;
using System.Windows.Media.Imaging;
using ComicHelper;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;

namespace XXXiaoRenShu
{
    public partial class DetailPage
    {
        #region Constructors / Destructors

        /// <summary>
        /// Book id from the query string, set in OnLoaded and used for storage lookups and for the
        /// navigation URIs.
        /// </summary>
        private string xId;

        public DetailPage()
        {
            this.InitializeComponent();
            Loaded += this.OnLoaded;
            this.btnHaveALook.Click += this.GoToXiaoRenShuPicPage;
            this.btnDownload.Click += this.btnDownload_Click;
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // The title is escaped so that spaces or an & in it don't break the query string.
            this.NavigationService.Navigate(
                new Uri(
                    string.Format("/XiaoRenShu/DownloadPage.xaml?Domain={0}&Id={1}&Title={2}", this.xDomain, this.xId, Uri.EscapeDataString(this.txtTitle.Text)),
                    UriKind.RelativeOrAbsolute));
        }

        #endregion

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.txtTitle.Text = this.NavigationContext.QueryString["title"];
            this.xId = this.NavigationContext.QueryString["id"];
			var app = Application.Current as App;
			// Only Downloaded disables the button; NotDownload and PartialDownload leave it
			// enabled with different labels.
			switch (this.xOfHelper.CheckDownload(this.xId))
			{
				case DownloadStateEnum.Downloaded:
					this.btnDownload.Content = "已下载";
					this.btnDownload.IsEnabled = false;
					break;
                case DownloadStateEnum.NotDownload:
					this.btnDownload.Content = "下载";
					this.btnDownload.IsEnabled = true;
					break;
				case DownloadStateEnum.PartialDownload:
					this.btnDownload.Content = "未下完";
					this.btnDownload.IsEnabled = true;
					break;
			}

			this.btnHaveALook.Tag = this.xId;
			this.LoadPreviewImage();

			this.txbDescription.Text = app.BookDescription;
			//去掉HTML标签和空格
			this.txbDescription.Text =
				Regex.Replace(this.txbDescription.Text, "(<(.|\\n)+?>)|&nbsp;", "");
			// The lazy match removes each tag on its own, e.g. "<p>Hi&nbsp;there</p>" becomes
			// "Hithere"; the trim then drops any surrounding whitespace.
			this.txbDescription.Text = this.txbDescription.Text.Trim();
			var xrsBooksPaths = app.XrsBooksPaths;
			// Cleared first because Loaded fires again when the page is returned to.
			this.wrpPages.Children.Clear();
			for (int i = 0; i < xrsBooksPaths.Length; i++) 
			{
				var hplnk = new HyperlinkButton();
				hplnk.Content = (i + 1).ToString();
				hplnk.Style = (Style)this.Resources["PageHplButtonStyle"];
				// Tag holds the 1-based page number that GoToXiaoRenShuPicPage sends as page.
				hplnk.Tag = i + 1;
				hplnk.Click += this.GoToXiaoRenShuPicPage;
				wrpPages.Children.Add(hplnk);
			}
			// Five links per row at 80 each, plus 50: 12 pages give 12 / 5 + 1 = 3 rows and a
			// height of 290, and 10 pages give 2 rows and 210.
			this.wrpPages.Height = 80 * ((xrsBooksPaths.Length % 5 == 0) ? (xrsBooksPaths.Length / 5) : (xrsBooksPaths.Length / 5 + 1)) + 50;
        }

		#region 当前网站地址
		/// <summary>
		/// Prefix for the relative page paths in the preview URI and the Domain value sent to
		/// DownloadPage.
		/// </summary>
		private string xDomain = "http://www.picturebooks.example";
		#endregion

		#region 离线处理类
		/// <summary>
		/// Field initializers run before the constructor, so the helper is ready by the time
		/// OnLoaded runs.
		/// </summary>
		private XrsOfflineHelper xOfHelper = XrsOfflineHelper.Instance;
		#endregion

        private void LoadPreviewImage()
        {
            var model = this.xOfHelper.GetXRSOffineModel(this.xId);
            // A stored model that is only partly downloaded still loads its preview from the site.
            if (model != null && model.DownloadState == DownloadStateEnum.Downloaded)
            {
                var bi = new BitmapImage();
                using (var mStream = this.xOfHelper.GetPicFileStream(this.xId, model.PreviewImage))
                {
                    bi.SetSource(mStream);
                    this.imgPreview.Source = bi;
                }
            }
            else
            {
                // Uses the first page path, so XrsBooksPaths must hold at least one entry.
                var bi = new BitmapImage { UriSource = new Uri(this.xDomain + (Application.Current as App).XrsBooksPaths[0], UriKind.RelativeOrAbsolute) };
                this.imgPreview.Source = bi;
            }
        }

        private void GoToXiaoRenShuPicPage(object sender, EventArgs e)
        {
            var url = string.Empty;
            // Any sender other than a HyperlinkButton opens the book without a page parameter;
            // page links pass their Tag as the page.
            if (!(sender is HyperlinkButton))
            {
                // downloaded is !IsEnabled, which is true only in the Downloaded state.
                url = string.Format(
                    "/XiaoRenShu/XiaoRenShuPage.xaml?downloaded={0}&id={1}&title={2}",
                    !this.btnDownload.IsEnabled,
                    this.xId,
                    Uri.EscapeDataString(this.txtTitle.Text));
            }
            else
            {
                url = string.Format(
                    "/XiaoRenShu/XiaoRenShuPage.xaml?downloaded={0}&id={1}&page={2}&title={3}",
                    !this.btnDownload.IsEnabled,
                    this.xId,
                    (sender as HyperlinkButton).Tag,
                    Uri.EscapeDataString(this.txtTitle.Text));
            }
            this.NavigationService.Navigate(new Uri(url, UriKind.RelativeOrAbsolute));
        }
    }
}
