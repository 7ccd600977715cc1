/*
 * Shows one saved reading record, a book title with the page last read, and opens the book at the
 * next page when tapped. The record is an XElement: its value is the last page, and its Title and
 * BookId attributes name the book. OnLoaded copies these into the text blocks, xId and the inner
 * XiaoRenShuIndexControl. On tap, the index control loads the book from local storage if
 * CheckIfDownloaded finds it, or from the network otherwise. Its NavigateRequestEvent then calls
 * GoToXrsPage to navigate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Xml.Linq;
using Coding4Fun.Phone.Controls;
using Common;
using Microsoft.Phone.Controls;



namespace XXXiaoRenShu.UserControls
{
    public partial class ProfileRecordControl : UserControl
    {
        public const int ControlHeight = 80;
        public string xId { get; private set; }
        private string xRecord;
        private PhoneApplicationPage xParentPage;
        private XElement xRecordElement;
        private MessagePrompt xMessagePrompt;
        private XiaoRenShuIndexControl xIndexControl;
        private MessageHandlerTool xMsgHandlerTool;

        public ProfileRecordControl(XElement aElement,NavigationService aNavigateServic,PhoneApplicationPage aPage)
        {
            InitializeComponent();
            xRecordElement = aElement;
            xIndexControl = new XiaoRenShuIndexControl(aNavigateServic,aPage,true);
            xIndexControl.NavigateRequestEvent = GoToXrsPage;
            xMsgHandlerTool = MessageHandlerTool.Instance;
            xMessagePrompt = new MessagePrompt(){Message = "正在跳转,如果本书没有下载，则需要一些时间来从网上获取数据，请稍等..."};
            xParentPage = aPage;
            Loaded += OnLoaded;
            LayoutRoot.Tap += OnTap;
        }

        /// <summary>
        /// Relies on OnLoaded having set xId. The prompt is shown first because a remote load may
        /// take time.
        /// </summary>
        private void OnTap(object sender, System.Windows.Input.GestureEventArgs gestureEventArgs)
        {
         xMessagePrompt.Show();
            var item = xIndexControl.CheckIfDownloaded(xId);
            if (item!=null)
            {
                xIndexControl.GetBookInfoFromLocal(item);
            }
            else
            {
                 xIndexControl.GetBookInfoFromRemote();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            try
            {
                xRecord = xRecordElement.Value;
                txbTitle.Text = xRecordElement.Attribute("Title").Value;
                xId = xRecordElement.Attribute("BookId").Value;
                txbComment.Text = string.Format("上次看到{0}页", xRecord);
                xIndexControl.BookId = xId;
            }
            catch 
            {
                Dispatcher.BeginInvoke(()=>
                                           {
                                               MessageBox.Show("获取数据出错");
                                           });
            }
        }

        private void GoToXrsPage(bool aIsDownloaded,NavigationService aNavigator)
        {
         // The saved page plus one is opened, so a record of "12" opens page 13. The title is
         // escaped because it goes into the query string.
         aNavigator.Navigate(new Uri(string.Format("/XiaoRenShu/XiaoRenShuPage.xaml?downloaded={0}&id={1}&page={2}&title={3}",aIsDownloaded,xId,int.Parse(xRecord)+1,Uri.EscapeDataString(txbTitle.Text)), UriKind.Relative));
        }
    }
}
