/*
 * Shows one comic category as a paged grid of ComicIndexControl items fetched through the shared
 * MessageHandlerTool. OnLoaded reads the category name and URL from the query string, registers
 * OnGetServerIndex for "ServerComicIndex" replies and asks for the first page. The app bar buttons
 * then move xCurrentPage and send further requests. Each request locks the page through
 * PageHelper, and the reply handler rebuilds the grid on the UI thread and unlocks it. Each server
 * page is fetched as two client pages of 24 items, chosen by the half flag in the message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Common;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu
{
    public partial class ComicIndexList : PhoneApplicationPage
    {
        private MessageHandlerTool xMsgHandler;
        private PageInfo xPageInfo;
        private PageHelper xPageHelper;
        private string xCategoryUrl;
        /// <summary>
        /// Client page number, starting at 1; two client pages make one server page.
        /// </summary>
        private int xCurrentPage = 1;
        private int xCountPerPage = 24;
        /// <summary>
        /// Divisor that maps client pages to server pages: with 2, client pages 3 and 4 both map to
        /// server page 2.
        /// </summary>
        private int xTotalPageInServer = 2;

        public ComicIndexList()
        {
            InitializeComponent();
            xMsgHandler = MessageHandlerTool.Instance;
            xPageInfo = new PageInfo();
            xPageHelper = new PageHelper(this,LayoutRoot);
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Without a Url parameter nothing is requested and the grid stays empty.
            if (NavigationContext.QueryString.ContainsKey("Url"))
            {
                txbCategoryName.Text = NavigationContext.QueryString["categoryname"];
                xCategoryUrl = NavigationContext.QueryString["Url"];
                xPageHelper.LockPage();
                xMsgHandler.RegisterCallBack("ServerComicIndex",OnGetServerIndex);
                // First client page: server page view.html with the value "0". Loaded fires again
                // on coming back, so the page counter starts over with it.
                xCurrentPage = 1;
                xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view.html#best|{1}|24",xCategoryUrl,"0"));
            }
        }

        private void OnGetServerIndex(object obj)
        {
            // The reply is split on '|'. The last field is the total count, and the fields from
            // index 2 up to the one before the last are item strings, each handed whole to a
            // ComicIndexControl.
            string p = obj as string;
            var mParams = p.Split('|');
            xPageInfo.CountPerPage = xCountPerPage;
            xPageInfo.TotalCount = int.Parse(mParams[mParams.Length - 1]);
            Dispatcher.BeginInvoke(() =>
                {
                    wrpContainer.Children.Clear();
                    for (int i = 2; i < mParams.Length-1; i++)
                    {
                        wrpContainer.Children.Add(new ComicIndexControl(mParams[i],NavigationService, this));
                    }
                    // Controls sit two to a row, so the row count is the item count rounded up: 5
                    // items (8 fields) give 2 + 1 = 3 rows of ControlHeight.
                    wrpContainer.Height = (((mParams.Length - 3) / 2) + (mParams.Length - 3) % 2) * ComicIndexControl.ControlHeight;
                    DisplayPageInfo(xPageInfo);
                    xPageHelper.UnlockPage();
                }
                );
        }

        private void AppbarNextOnClick(object sender, EventArgs eventArgs)
        {
            // Stops when this page already reaches the total: with 50 items, page 2 covers 48 and
            // moves on, while page 3 covers 72 and stops.
            if (xCurrentPage * xCountPerPage >= xPageInfo.TotalCount)
            {
                MessageBox.Show("已到最后一页");
                return;
            }
            xPageHelper.LockPage();
            xCurrentPage++;
            // Even client pages ask for half 1 and odd ones for half 0. Page 2 gives view.html
            // half 1, page 3 gives view_p2.html half 0, and page 4 gives view_p2.html half 1.
            var mHalf = xCurrentPage%2 == 0 ? "1" : "0";
            var mPageNo = xCurrentPage/xTotalPageInServer + xCurrentPage%xTotalPageInServer;
            // Server page 1 has no _p suffix in its file name.
            if (mPageNo == 1)
            {
                xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view.html#best|{1}|24", xCategoryUrl, mHalf));

                return;
            }
            xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view_p{1}.html#best|{2}|24", xCategoryUrl,
                                                  mPageNo.ToString(), mHalf));
        }

        private void AppbarPreviewOnClick(object sender, EventArgs eventArgs)
        {
            if (xCurrentPage == 1)
            {
                MessageBox.Show("已到第一页");
                return;
            }
            xPageHelper.LockPage();
            xCurrentPage--;
            // Same mapping as in AppbarNextOnClick, applied to the lowered page number: going back
            // from 3 to 2 asks for view.html half 1.
            var mHalf = xCurrentPage % 2 == 0 ? "1" : "0";
            var mPageNo = xCurrentPage / xTotalPageInServer + xCurrentPage % xTotalPageInServer;
            if (mPageNo == 1)
            {
                xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view.html#best|{1}|24", xCategoryUrl, mHalf));
                return;
            }
            xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view_p{1}.html#best|{2}|24", xCategoryUrl,
                                                  mPageNo.ToString(), mHalf));
        }

        private void AppbarRefreshOnClick(object sender, EventArgs e)
        {
            xPageHelper.LockPage();
            // Refresh shows the first page again.
            xCurrentPage = 1;
           xMsgHandler.SendMessage(string.Format("ClientGetComicIndex:{0}view.html#best|{1}|24", xCategoryUrl, "0"));
        }

        private void DisplayPageInfo(PageInfo aPageInfo)
        {
            txtTotalCount.Text = string.Format("总共{0}本书", aPageInfo.TotalCount);
            txtCountPerPage.Text = string.Format("共{0}页，每页{1}本", aPageInfo.TotalPage,
                                                 aPageInfo.CountPerPage);
        }
    }
}
