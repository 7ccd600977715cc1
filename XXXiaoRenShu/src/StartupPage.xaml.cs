/*
 * Start page of the app. It shows a notice text kept in sync with MessageHandlerTool and opens an
 * about prompt from the about button. Its other buttons send the user to the picture-book,
 * offline, records and comic sections through relative page URIs.
 */
using System;
using System.Windows;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace XXXiaoRenShu
{
    public partial class StartupPage : PhoneApplicationPage
    {
        public StartupPage()
        {
            InitializeComponent();
            // The click handler and Loaded are attached here, once per page instance; the notice
            // subscription is redone on each Loaded.
            this.btnAbout.Click += this.BtnAboutOnClick;
            this.Loaded += this.OnPageLoaded;
        }

        /// <summary>
        /// Shows the current notice at once, then follows changes. The change callback updates the
        /// text through the Dispatcher so it lands on the UI thread. Loaded fires on every return
        /// to this page, so the callback is removed before it is added.
        /// </summary>
        private void OnPageLoaded(object sender, EventArgs args)
        {
            // The current text is read before subscribing, so a notice set before this page loaded
            // still shows.
            this.btnAbout_NoticeContent.Text = MessageHandlerTool.Instance.NoticeContent;
            MessageHandlerTool.Instance.NoticeChanged -= this.OnNoticeChanged;
            MessageHandlerTool.Instance.NoticeChanged += this.OnNoticeChanged;
        }

        private void OnNoticeChanged(string obj)
        {
            Dispatcher.BeginInvoke(() =>
            {
                this.btnAbout_NoticeContent.Text = obj;
            });
        }

        private void BtnAboutOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            // The prompt is built fresh on each click with a title, footer, version and a wrapping
            // text body.
            AboutPrompt aAboutPrompt = new AboutPrompt();
            aAboutPrompt.Title = "小小小人书";
            aAboutPrompt.Footer = @"http://www.picbooks.example";
            aAboutPrompt.VersionNumber = "1.2.1";
            aAboutPrompt.Body = new TextBlock
            {
                Text = "软件名称：小小小人书\r\n\r\n出版：图书网站-www.picbooks.example\r\n\r\n开发：开发小组-bbs.devteam.example\r\n\r\n"
                ,TextWrapping = TextWrapping.Wrap
            };

            // An empty array shows the prompt with no person entries.
            aAboutPrompt.Show(new AboutPersonItem[0]);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Each navigation handler pushes this page on the back stack, so Back returns to this
            // menu.
            this.NavigationService.Navigate(new Uri("/OfflineIndexPage.xaml", UriKind.Relative));
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/XiaoRenShu/MainPage.xaml", UriKind.Relative));
        }

        private void btnRecords_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/RecordsPage.xaml", UriKind.Relative));
        }

        private void btnComic_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Comic/ComicIndexPage.xaml", UriKind.Relative));
        }
    }
}
