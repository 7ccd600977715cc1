/*
 * Shows the book index in four pivot panels, each with its own paging state, and loads pages
 * through the shared MessageHandlerTool. xPageInfoDic holds one PageInfo per panel, keyed by
 * StackPanel name. DisplayZone points at the panel of the current pivot item, whose Tag gives the
 * range string sent with every request. Requests go out as "ClientGetXiaoRenShuIndex:{first
 * entry}|{range}", and OnGetIndexSuccess fills whichever panel DisplayZone names when the reply
 * arrives. Paging moves 15 entries at a time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Common;

namespace XXXiaoRenShu
{
    public partial class MainPage : PhoneApplicationPage
    {
        private readonly MessageHandlerTool xMsgHandlerTool;
        public event Action<int, string> ChangeXRSPageEvent;
        private readonly Dictionary<string, PageInfo> xPageInfoDic;
        private PageHelper xPageHelper;
        /// <summary>
        /// Range string of the first panel; replaced by each pivot item's Tag as that item loads.
        /// </summary>
        private string xCurrentRange = "115,116,117";
        private StackPanel DisplayZone { get; set; }

        // Constructor
        public MainPage()
        {
            InitializeComponent();
            xPageHelper = new PageHelper(this,LayoutRoot);
            xPageInfoDic = new Dictionary<string, PageInfo>();

            DisplayZone = stpLatest;
            xPageHelper.LockPage();
            xMsgHandlerTool = MessageHandlerTool.Instance;
            // Keys must equal the StackPanel names, because the handlers index the dictionary by
            // DisplayZone.Name.
            xPageInfoDic.Add("stpLatest",new PageInfo());   
            xPageInfoDic.Add("stpSingle", new PageInfo());   
            xPageInfoDic.Add("stpShortSeries", new PageInfo());   
            xPageInfoDic.Add("stpLongSeries", new PageInfo());   
            xMsgHandlerTool.RegisterCallBack("ServerXiaoRenShuIndex", OnGetIndexSuccess);
            xMsgHandlerTool.ArgPassToHandler = xCurrentRange;
            xMsgHandlerTool.SendMessage("ClientGetXiaoRenShuIndex:1|"+xCurrentRange);
            // The handler is attached after the first request has gone out; the null checks in the
            // app bar and pivot handlers depend on it being attached here.
            ChangeXRSPageEvent += (i, s) =>
                {
                    xMsgHandlerTool.SendMessage(string.Format("ClientGetXiaoRenShuIndex:{0}|{1}", i.ToString(), s));
                };
        }

        private void OnGetIndexSuccess(object obj)
        {
            var omsgs = obj as object[];
            // The reply is an object array. Element 0 holds the server fields, with the total at
            // index 2 and the page size at index 3; element 1 holds the entries.
            var dataFromServer = omsgs[0] as string[];
            var indexs = omsgs[1] as string[];

            Dispatcher.BeginInvoke(() =>
                {
                    var pageInfo = new PageInfo();
                    pageInfo.TotalCount = int.Parse(dataFromServer[2]);
                    pageInfo.CountPerPage = int.Parse(dataFromServer[3]);
                    // The page number comes from the number before ':' in the first entry. With 16
                    // and 15 per page, 16/15+1 = 2. An empty entry list is page 1.
                    pageInfo.CurrentPage = indexs.Length == 0 ? 1 : (int.Parse(indexs[0].Split(':')[0]) / pageInfo.CountPerPage) + 1;
                    xPageInfoDic[DisplayZone.Name] = pageInfo;
                    DisplayPageInfo(pageInfo);
                    DisplayZone.Children.Clear();
                    for (int i = 0; i < indexs.Length; i++)
                    {
                        var xriItem = new XiaoRenShuIndexControl(NavigationService,this);
                        // Each entry is split on ';' into title, book id and preview image, in
                        // that order.
                        var aList = indexs[i].Split(';');
                        xriItem.Title = aList[0];
                        xriItem.BookId = aList[1];
                        xriItem.PreviewImg = aList[2];
                        DisplayZone.Children.Add(xriItem);
                        xPageHelper.LockPage();
                    }
                    // Each entry row is given a height of 100.
                    DisplayZone.Height = 100 * indexs.Length;
                   xPageHelper.UnlockPage(); 
                 
                }
                );
        }

        private void DisplayPageInfo(PageInfo aPageInfo)
        {
            txtTotalCount.Text = string.Format("总共{0}本书", aPageInfo.TotalCount);
            txtCountPerPage.Text = string.Format("共{0}页，每页{1}本", aPageInfo.TotalPage,
                                                 aPageInfo.CountPerPage);
        }

        private void appbar_preview_Click(object sender, EventArgs e)
        {
            if (ChangeXRSPageEvent != null)
            {
                int aPageIndex = xPageInfoDic[DisplayZone.Name].CurrentPage;
                if (aPageIndex == 1)
                {
                    MessageBox.Show("当前已是第一页");
                    return;
                }
                xPageHelper.LockPage();
                // Start entry of the previous page: from page 3, (3-1)*15-14 = 16, the first entry
                // of page 2.
                ChangeXRSPageEvent((aPageIndex - 1) * 15 - 14, xCurrentRange);
            }
        }

        private void appbar_refresh_Click(object sender, EventArgs e)
        {
            xPageHelper.LockPage();
            // The connection is closed before page 1 is requested again.
            xMsgHandlerTool.CloseConnect();
            xMsgHandlerTool.SendMessage("ClientGetXiaoRenShuIndex:1|" + xCurrentRange);
        }

        private void appbar_next_Click(object sender, EventArgs e)
        {
            if (ChangeXRSPageEvent != null)
            {
                var aPageInfo = xPageInfoDic[DisplayZone.Name];
               
                // With 40 books, page 2 covers 30 and asks for entry 31, while page 3 covers 45
                // and stops.
                if (aPageInfo.CurrentPage*15 >= aPageInfo.TotalCount)
                {
                    MessageBox.Show("当前已是最后一页");
                    return;
                }
                xPageHelper.LockPage();
                ChangeXRSPageEvent(aPageInfo.CurrentPage*15 + 1, xCurrentRange);
            }
        }

        private void appbar_search_Click(object sender, EventArgs e)
        {
         new SearchControl(NavigationService,xMsgHandlerTool).Show();

        }

        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            xCurrentRange = e.Item.Tag.ToString();
            // Pivot items and panels differ only in their name prefix, so pviX maps to stpX.
            DisplayZone = FindName(e.Item.Name.Replace("pvi", "stp")) as StackPanel;
            DisplayPageInfo(xPageInfoDic[DisplayZone.Name]);
            // A panel is requested only the first time it shows. Switching back keeps its entries
            // and page, and only the counts are redrawn.
            if (DisplayZone.Children.Count == 0)
            {
                if (ChangeXRSPageEvent != null)
                {
                    xPageHelper.LockPage();
                    xMsgHandlerTool.ArgPassToHandler = xCurrentRange;
                    ChangeXRSPageEvent(1, xCurrentRange);
                }
            }
        }

    }
}
