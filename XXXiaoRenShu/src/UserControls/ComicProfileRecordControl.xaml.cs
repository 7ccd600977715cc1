/*
 * Shows one comic reading record as a row and, when tapped, opens the comic viewer at that
 * record's chapter. Loaded copies the record's book id, chapter id and chapter number into fields
 * and shows the title and last-read page, so a tap relies on Loaded having run. A tap takes the
 * local route when the chapter is downloaded. Otherwise it asks the server for the book's chapter
 * list and then for the chapter's pages, each through a callback registered on the shared
 * MessageHandlerTool under a fixed key, and navigates when the page list arrives.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Common;
using ComicHelper;
using Coding4Fun.Phone.Controls;

namespace XXXiaoRenShu.UserControls
{
    public partial class ComicProfileRecordControl
    {
        /// <summary>
        /// Set in OnLoaded; RecordsPage reads it to delete this record.
        /// </summary>
        public String xBookId { get; private set;}
        /// <summary>
        /// Row height that RecordsPage multiplies by the row count.
        /// </summary>
        public const Int32 ControlHeight = 80;

        /// <summary>
        /// The record element carries BookId, ChapterNo, ChapterId and Title attributes, with the
        /// 0-based last-read page as its text.
        /// </summary>
        private XElement xComicNode;

        private MessageHandlerTool xMsgHandler;

        private ComicOfflineHelper xComicOfflineHelper;

        private PageHelper xPageHelper;

        private NavigationService xNavigator;

        private string xChapterId;

        private string xChapterNo;

        private MessagePrompt xMessagePrompt = new MessagePrompt
                                               {
                                                   Message =
                                                       "正在跳转,如果本书没有下载，则需要一些时间来从网上获取数据，请稍等..."
                                               };

        #region (构造)

        public ComicProfileRecordControl(XElement aComicNode, NavigationService aNavigateServic, PageHelper aPageHelper)
        {
            InitializeComponent();
            xMsgHandler = MessageHandlerTool.Instance;
            xNavigator = aNavigateServic;
            xPageHelper = aPageHelper;
            xComicNode = aComicNode;
            xComicOfflineHelper = ComicOfflineHelper.Instance;
            Loaded += OnLoaded;
            LayoutRoot.Tap += OnTap;
        }

        #endregion

        #region (Event)

        private void OnTap(object sender, System.Windows.Input.GestureEventArgs gestureEventArgs)
        {
            // The prompt is shown on both routes and hidden just before navigating.
            xMessagePrompt.Show();
            // 检查是否已经下载
            if (xComicOfflineHelper.CheckDownload(xBookId, xChapterId) == DownloadStateEnum.Downloaded)
            {
                // 如果已经下载，则直接从本地跳转页面
                GetChpaterFromLocal();
            }
            else
            {
                // 如果没有下载，则发送消息给服务器获取页面地址后跳转
                GetChpaterFromRemote();
            }
        }


        //已经下载的章节不需要和服务器交互
        private void GetChpaterFromLocal()
        {
            // The local route looks the chapter up by chapter number, while the download check
            // uses the chapter id.
            var aChapterModel = xComicOfflineHelper.GetChapterModel(xBookId, xChapterNo);
              
            var aArray = aChapterModel.Pictures.Select(p => p.PicAddress).ToList();

            (Application.Current as App).ComicPagesPath = aArray.ToArray();

            xMessagePrompt.Hide();
            // Downloaded=true marks the local route; the title and cover are passed empty.
            xNavigator.Navigate(new Uri(String.Format("/Comic/ComicWatchPage.xaml?BookId={0}&ChapterId={1}&Downloaded={2}&Title={3}&ChapterNo={4}&CoverPath={5}", xBookId, xChapterId, true, "", xChapterNo, ""), UriKind.Relative));
        }

        private void GetChpaterFromRemote()
        {
            // The page stays locked until GoToComicWatchPage unlocks it on the dispatcher.
            xPageHelper.LockPage();
            // The callback is stored under a fixed key on the singleton, so the reply reaches
            // whichever row registered last.
            xMsgHandler.RegisterCallBack("ServerComicBooks", GetComicBooksSuccess, null);

            xMsgHandler.SendMessage("ClientGetComicBooks:" + @"/comic/" + xComicNode.Attribute("BookId").Value + @"/");
        }

        #endregion

        private void GetComicBooksSuccess(Object obj)
        {
            String[] aResult = (obj as String).Split('|');
            String aFormat = @"/comic/{0}/list_{1}.html";
            // Field 2 of the reply is the book description and field 3 holds the '&'-separated
            // chapter ids. For book 31, ids "11558&11559" give "/comic/31/list_11558.html" and
            // "/comic/31/list_11559.html".
            String[] aArray = aResult[3].Split('&');
            String[] aRunPaths = new String[aArray.Length];
            for (int i = 0; i < aArray.Length; i++)
                aRunPaths[i] = String.Format(aFormat, xBookId, aArray[i]);
            (Application.Current as App).BookDescription = aResult[2];
            (Application.Current as App).XrsBooksPaths = aRunPaths;
            // The page request is sent only after the chapter list has been stored, chaining the
            // two replies.
            xMsgHandler.RegisterCallBack("ServerComicPages", GoToComicWatchPage, null);

            xMsgHandler.SendMessage("ClientGetComicPages:" + @"/comic/" + xBookId + @"/" + @"list_" + xComicNode.Attribute("ChapterId").Value + ".html");
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            /*<Comic BookId="31" ChapterNo="42" ChapterId="11558" Title="Waltz最后的向导（无响应）">0</Comic>*/
            xBookId = xComicNode.Attribute("BookId").Value;
            xChapterId = xComicNode.Attribute("ChapterId").Value;
            xChapterNo = xComicNode.Attribute("ChapterNo").Value;
            try
            {
                txbTitle.Text = xComicNode.Attribute("Title").Value;
                // The stored page is shown 1-based. Text that is not an integer, or a missing
                // attribute, lands in the catch and shows an error box.
                txbComment.Text = String.Format("上次看到第{0}话第{1}页", xComicNode.Attribute("ChapterNo").Value,
                                                Int32.Parse(xComicNode.Value) + 1);
            }
            catch
            {
                Dispatcher.BeginInvoke(()=>System.Windows.MessageBox.Show("获取数据出错"));
            }
        }

        #region （处理消息的函数）

        /// <summary>
        /// Runs as the ServerComicPages success callback. It drops the first two '|' fields of the
        /// reply, keeps the rest as page paths, then does the UI work on the control's dispatcher.
        /// </summary>
        internal void GoToComicWatchPage(Object obj)
        {
            (Application.Current as App).ComicPagesPath = (obj as String).Split('|').Skip(2).ToArray();
                //服务器会先把当前页数发送过来，在这里需要把当前页数跳过
            Dispatcher.BeginInvoke(() =>
                                       {
                                           xPageHelper.UnlockPage();
                                           xMessagePrompt.Hide();
                                           // The remote route passes Downloaded=Flag, the
                                           // last-read page as Record, and the title escaped for
                                           // the query string.
                                           xNavigator.Navigate(new Uri(
                                                                   "/Comic/ComicWatchPage.xaml?BookId=" +
                                                                   xComicNode.Attribute("BookId").Value + @"&" +
                                                                   "ChapterId=" +
                                                                   xComicNode.Attribute("ChapterId").Value + @"&" +
                                                                   "Downloaded=" + "Flag" + "&" +
                                                                   "Title=" + Uri.EscapeDataString(xComicNode.Attribute("Title").Value) + "&" +
                                                                   "ChapterNo=" +
                                                                   xComicNode.Attribute("ChapterNo").Value + "&" +
                                                                   "Record=" + xComicNode.Value + "&" +
                                                                   // A record saved without CoverPath passes it empty.
                                                                   "CoverPath=" + Uri.EscapeDataString((string)xComicNode.Attribute("CoverPath") ?? string.Empty),
                                                                   UriKind.Relative));
                                       });
        }

        #endregion
    }
}
