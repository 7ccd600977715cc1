/*
 * Searches comics for the keyword in the navigation query and lets the user open one result.
 * Loading sends a search message through the shared message handler and locks the page. The search
 * reply arrives in a callback that builds one link button per result and then unlocks. Tapping a
 * button stores that book's id and title in fields, locks the page again and requests the book.
 * The book reply stores the description and chapter paths on the App object and navigates to the
 * detail page. Each request registers its callback just before its message is sent.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Common;
using ComicHelper;
using Microsoft.Phone.Controls;
using System.Text.RegularExpressions;

namespace XXXiaoRenShu.Comic
{
    public partial class ComicSearchResultPage
    {
        /// <summary>
        /// Comes from the query and is also appended to the title text, which OnLoaded compares
        /// against on a later load.
        /// </summary>
        private string xSearchKeyWord;
        private PageHelper xPageHelper;
        private MessageHandlerTool xMsgHandler;
        /// <summary>
        /// Set by the button click and read by the book reply callback, so the callback works on
        /// whichever book was clicked most recently.
        /// </summary>
        private string xClickedBookId;
        private string xClickedBookTitle;

        public ComicSearchResultPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            xSearchKeyWord = NavigationContext.QueryString["SearchKeyword"];
            // A second Loaded, such as when the user comes back to this page, finds the title
            // already ending in the same keyword and results already present, so the search is not
            // sent again. The comparison uses the title text with its prefix string removed.
            if (xSearchKeyWord == txbPageTitle.Text.Replace("搜索:", "") && stpResultPanel.Children.Count != 0)
                return;
            // A keyword that fails the injection check is rejected before any request is made, and
            // the page is left.
            if (GlobalHelper.IsInjected(xSearchKeyWord))
            {
                MessageBox.Show("搜索中含有非法字符，请重新输入");
                NavigationService.GoBack();
                return;
            }
            xPageHelper = new PageHelper(this, stpResultPanel);
            xMsgHandler = MessageHandlerTool.Instance;
            // The page stays locked until the reply callback unlocks it on the UI thread.
            xPageHelper.LockPage();
            xMsgHandler.RegisterCallBack("ServerComicSearchResult", OnSearchScsCallBack);
            txbPageTitle.Text += xSearchKeyWord;
            xMsgHandler.SendMessage("ClientSearchComic:" + xSearchKeyWord);
        }

        private void OnSearchScsCallBack(object obj)
        {
            // The reply is '|'-separated, and the results sit in the third field (index 2). The
            // callback runs off the UI thread, so controls are touched only inside BeginInvoke.
            string resultContents = (obj as string).Split('|')[2];
            Dispatcher.BeginInvoke(() =>
                                       {
                                           // The pattern is non-greedy, so each match is one
                                           // brace-delimited object, running from '{' to the
                                           // nearest '}'.
                                           Regex reg = new Regex("{(\\W|\\w)*?}");
                                           MatchCollection matches = reg.Matches(resultContents);
                                           for (int i = 0; i < matches.Count; i++)
                                           {
                                               // Once the braces are removed, the comma-separated
                                               // parts are taken by position: 0 is the id, 1 the
                                               // title and 2 the status. For example,
                                               // {id:12,title:"Abc",status:"Done"} gives Tag 12 and
                                               // content Abc--Done, because the status label
                                               // becomes '--' and the quotes are dropped.
                                               string[] str = matches[i].Value.Replace("{", "").Replace("}", "").
                                                   Split(',');
                                               HyperlinkButton mButton = new HyperlinkButton()
                                                                             {
                                                                                 Height = 80,
                                                                                 Content =
                                                                                     str[1].Replace("title:",
                                                                                                    "").Replace(
                                                                                                        "\"", "")+str[2].Replace("status:",
                                                                                                    "--").Replace(
                                                                                                        "\"", ""),
                                                                                 Tag =
                                                                                     str[0].Replace(
                                                                                         "id:",
                                                                                         ""),
                                                                                 HorizontalAlignment =
                                                                                     HorizontalAlignment.Left
                                                                             };
                                               mButton.Click += HyperlinkButtonOnClick;
                                               stpResultPanel.Children.Add(mButton);
                                           }
                                           // The height matches the 80-pixel buttons, so 5 results
                                           // give a 400-pixel panel.
                                           stpResultPanel.Height = matches.Count*80;
                                           xPageHelper.UnlockPage();
                                       }
                );
        }

        private void HyperlinkButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            xPageHelper.LockPage();
            xMsgHandler.RegisterCallBack("ServerComicBooks",OnGetBooksScsCallBack);
            // The content still carries the '--status' suffix; the book callback cuts the title at
            // '-' before passing it on.
            xClickedBookId = ((sender as HyperlinkButton).Tag).ToString();
            xClickedBookTitle = ((sender as HyperlinkButton).Content).ToString();
            // The request path is built from the stored id, so id 12 sends /comic/12/.
            xMsgHandler.SendMessage("ClientGetComicBooks:" + string.Format(@"/comic/{0}/", xClickedBookId));
        }

        private void OnGetBooksScsCallBack(object obj)
        {
            // Field 2 is the description, field 3 holds the '&'-joined chapter ids and field 4 the
            // cover path. With id 12 and field 3 set to 5&6, the paths become
            // /comic/12/list_5.html and /comic/12/list_6.html.
            string[] mContent = (obj as string).Split('|');
            ((App)Application.Current).BookDescription = mContent[2];
            // Field 3 holds the chapter ids joined by '&'; each becomes its chapter path.
            ((App)Application.Current).XrsBooksPaths = mContent[3].Split('&').Select(mChapterId => string.Format("/comic/{0}/list_{1}.html", xClickedBookId, mChapterId)).ToArray();
            Dispatcher.BeginInvoke(() =>
                                       {
                                           xPageHelper.UnlockPage();
                                           // The title is the text before the first '-', which
                                           // removes the status part; a title that itself contains
                                           // '-' is cut there too. The fifth field is appended to
                                           // the site root as the cover address.
                                           NavigationService.Navigate(
                                       new Uri(
                                           string.Format("/Comic/ComicDetailPage.xaml?BookId=/comic/{0}&Title={1}&CoverPath={2}&Downloaded=No", xClickedBookId,Uri.EscapeDataString(xClickedBookTitle.Split(new string[]{"-","-"},StringSplitOptions.RemoveEmptyEntries)[0]),Uri.EscapeDataString(ComicProfileHelper.ComicDomain+mContent[4])),
                                           UriKind.RelativeOrAbsolute));
                                       }
                );
        }
    }
}
