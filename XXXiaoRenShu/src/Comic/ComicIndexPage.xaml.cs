/*
 * Fetches comic index entries through the shared MessageHandlerTool and shows them in
 * stpMainIndex, 24 at a time. On load the page registers OnGetComicIndex for "ServerComicIndex"
 * replies and, while the panel is empty, requests the first page. The next, previous and refresh
 * buttons send the same "ClientGetComicIndex:" request for another page. Each request locks the
 * page through PageHelper, and the reply handler rebuilds the panel, shows the totals and unlocks
 * it. Category buttons and the search box leave the page by navigation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Common;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu
{
    public enum MoveDirection
    {
        Left,
        Right,
        Up,
        Down
    }

    public partial class ComicIndexPage : PhoneApplicationPage
    {
        private MessageHandlerTool xMsgHandler;
        private PageInfo xPageInfo;
        private PageHelper xPageHelper;
        /// <summary>
        /// Client-side page number, starting at 1; Next and Previous change it before building the
        /// request.
        /// </summary>
        int xCurrentPage = 1;
        private int xCountPerPage = 24;
        /// <summary>
        /// Client pages per server page: each server page is fetched in two halves of 24.
        /// </summary>
        private int xTotalPageInServer = 2;

        public ComicIndexPage()
        {
            InitializeComponent();
            xPageHelper = new PageHelper(this, LayoutRoot);

            xMsgHandler = MessageHandlerTool.Instance;
            xPageInfo = new PageInfo();

            this.Loaded += OnLoaded;
            pviTabs.LoadedPivotItem += PviTabsOnLoadedPivotItem;
        }

        private void PviTabsOnLoadedPivotItem(object sender, PivotItemEventArgs pivotItemEventArgs)
        {
            // The app bar shows on the first pivot item, or on another item once stpMainIndex
            // holds more than one entry.
            if ((sender as Pivot).SelectedIndex == 0 || stpMainIndex.Children.Count > 1)
            {
                this.ApplicationBar.IsVisible = true;
            }
            else
            {
                this.ApplicationBar.IsVisible = false;
            }
        }

        private void AppbarNextOnClick(object sender, EventArgs eventArgs)
        {
            // Next is refused once the current page times 24 reaches the TotalCount from the last
            // response. For example, 3 * 24 = 72 >= 70.
            if (xCurrentPage * xCountPerPage >= xPageInfo.TotalCount)
            {
                MessageBox.Show("已到最后一页");
            }
            else
            {
                xPageHelper.LockPage();
                xCurrentPage++;
                // Odd pages ask for half 0 and even pages for half 1. mPageNo = page/2 + page%2,
                // so pages 1 and 2 map to server page 1, and page 3 gives 1 + 1 = 2, which is
                // view_p2.html, half 0.
                string mHalf = xCurrentPage % 2 == 0 ? "1" : "0";
                int mPageNo = xCurrentPage / xTotalPageInServer + xCurrentPage % xTotalPageInServer;
                if (mPageNo == 1)
                {
                    xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view.html#best|" + mHalf + "|" +
                                        xCountPerPage);
                }
                else
                {
                    xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view_p" + mPageNo + ".html#best|" +
                                            mHalf + "|" +
                                            xCountPerPage);
                }
            }
        }

        private void AppbarPreviewOnClick(object sender, EventArgs eventArgs)
        {
            if (xCurrentPage == 1)
            {
                MessageBox.Show("已到第一页");
            }
            else
            {
                xPageHelper.LockPage();
                xCurrentPage--;
                // Same mapping as in Next: going from page 2 to page 1 gives 0 + 1 = 1 and half 0.
                string mHalf = xCurrentPage % 2 == 0 ? "1" : "0";
                int mPageNo = xCurrentPage / xTotalPageInServer + xCurrentPage % xTotalPageInServer;
                if (mPageNo == 1)
                {
                    xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view.html#best|" + mHalf + "|" +
                                        xCountPerPage);
                }
                else
                {
                    xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view_p" + mPageNo + ".html#best|" +
                                            mHalf + "|" +
                                            xCountPerPage);
                }
            }
        }

        private void AppbarRefreshOnClick(object sender, EventArgs e)
        {
            xPageHelper.LockPage();
            // Refresh shows the first page again.
            xCurrentPage = 1;
            xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view.html#best|0|24");
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Registered on every Loaded event; the request below is sent only while the panel is
            // empty, so returning to a filled page does not reload it.
            xMsgHandler.RegisterCallBack("ServerComicIndex", OnGetComicIndex, null);
            if (stpMainIndex.Children.Count == 0)
            {
                xPageHelper.LockPage();
                if (stpMainIndex.Children.Count > 1) //has cached
                {
                    xPageHelper.UnlockPage();
                }
                else
                {
                    xMsgHandler.SendMessage("ClientGetComicIndex:" + "/comic/japan/view.html#best|0|24");
                }
                // Buttons are wired only on a load that finds the panel empty. Each child of
                // grdCategory is cast to Button.
                for (int i = 0; i < grdCategory.Children.Count; i++)
                {
                    (grdCategory.Children[i] as Button).Click += OnCategoryButtonClick;
                }

                btnSearch.Click += BtnSearchOnClick;
            }
        }

        private void BtnSearchOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            if (string.IsNullOrEmpty(txtSearchKey.Text))
            {
                MessageBox.Show("请输入搜索关键字");
            }
            else
            {
                // The keyword is escaped because it becomes a query-string value.
                NavigationService.Navigate(new Uri("/Comic/ComicSearchResultPage.xaml?SearchKeyword=" + Uri.EscapeDataString(txtSearchKey.Text), UriKind.RelativeOrAbsolute));
            }
        }

        private void OnCategoryButtonClick(object sender, RoutedEventArgs routedEventArgs)
        {
            var mButton = sender as Button;
            // Tag fills /comic/{0}/ as the Url value; Content is appended as categoryname
            // unescaped.
            NavigationService.Navigate(new Uri("/Comic/ComicIndexList.xaml?Url=" +
                                               string.Format("/comic/{0}/", mButton.Tag.ToString()) + "&categoryname=" + mButton.Content,
                UriKind.RelativeOrAbsolute));
        }

        private void OnGetComicIndex(object obj)
        {
            // Fields 0 and 1 are skipped, the last field is the total count, and each field in
            // between becomes one entry. A non-numeric last field makes int.Parse throw before the
            // dispatch, so UnlockPage is not reached.
            string mStr = obj as string;
            string[] mParams = mStr.Split('|');
            
            xPageInfo.CountPerPage = xCountPerPage;
            xPageInfo.TotalCount = int.Parse(mParams[mParams.Length - 1]);

            Dispatcher.BeginInvoke(() =>
            {
                stpMainIndex.Children.Clear();
                for (int i = 2; i < mParams.Length - 1; i++)
                {
                    stpMainIndex.Children.Add(new ComicIndexControl(mParams[i], NavigationService,this));
                }
                // Two entries per row, so rows = n/2 + n%2 with n = length - 3. A 27-field reply
                // gives 24 entries and 12 rows; 26 fields give 23 entries and still 12 rows.
                stpMainIndex.Height = ((mParams.Length - 3) / 2 + (mParams.Length - 3) % 2) * ComicIndexControl.ControlHeight;
                DisplayPageInfo(xPageInfo);
                xPageHelper.UnlockPage();
            });
        }

        private void DisplayPageInfo(PageInfo aPageInfo)
        {
            txtTotalCount.Text = string.Format("总共{0}本书", aPageInfo.TotalCount);
            txtCountPerPage.Text = string.Format("共{0}页，每页{1}本", aPageInfo.TotalPage, aPageInfo.CountPerPage);
        }

        private void txtSearchKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Over 18 characters, search is disabled and the message shows again on each further
            // change.
            if (txtSearchKey.Text.Length > 18)
            {
                btnSearch.IsEnabled = false;
                MessageBox.Show("搜索关键字过长，请缩短搜索关键字");
            }
            else
            {
                btnSearch.IsEnabled = true;
            }
        }
    }
}
