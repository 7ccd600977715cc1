/*
 * Shows a keyword box inside a Coding4Fun MessagePrompt and, on OK, sends a search request through
 * the message tool. The reply, keyed by its result name, reaches SearchSuccessHandler. That
 * handler stores the reply on the App and opens the result page, which reads it back from there.
 */
using System.Windows;
using System.Windows.Controls;
using Coding4Fun.Phone.Controls;
using System.Text;
using XXXiaoRenShu;
using System.Windows.Navigation;
using System;
using Common;

namespace XXXiaoRenShu
{
    public partial class SearchControl
    {
        #region Fields

        private MessagePrompt xMessagePrompt;

        private MessageHandlerTool xMessageTool;

        private NavigationService xNavigator;

        #endregion

        #region Properties

        public string KeyWord
        {
            get
            {
                return this.txtKeyWord.Text;
            }
        }

        #endregion

        #region Constructors / Destructors

        public SearchControl(NavigationService aNavigator, MessageHandlerTool aMessageTool)
        {
            this.InitializeComponent();
            this.xMessageTool = aMessageTool;
            this.xMessagePrompt = new MessagePrompt();
            // The control itself is the prompt's body, so Show only has to open the prompt.
            this.xMessagePrompt.Body = this;
            this.xMessagePrompt.IsCancelVisible = true;
            this.xMessagePrompt.Completed += (o, args) =>
                {
                    // Cancel does nothing; an empty or rejected keyword shows a message and sends
                    // nothing.
                    if (args.PopUpResult == PopUpResult.Ok)
                    {
                        if (string.IsNullOrEmpty(this.txtKeyWord.Text))
                        {
                            MessageBox.Show("没有任何搜索内容");
                            return;
                        }
                        if (GlobalHelper.IsInjected(this.txtKeyWord.Text))
                        {
                            MessageBox.Show("搜索内容含有非法字符");
                            return;
                        }
                        var sb = new StringBuilder();
                        // The request is the fixed prefix followed directly by the raw keyword
                        // text.
                        sb.Append("ClientSearchXiaoRenShu:");
                        sb.Append(this.txtKeyWord.Text);
                        this.xMessageTool.SendMessage(sb.ToString());
                    }
                };
            this.xNavigator = aNavigator;
            // The callback is registered on the shared MessageHandlerTool.Instance, not on the
            // aMessageTool that the request is sent through.
            MessageHandlerTool.Instance.RegisterCallBack("ServerXiaoRenShuSearchResult", this.SearchSuccessHandler, null);
        }

        #endregion

        #region Methods

        private void SearchSuccessHandler(object obj)
        {
            (Application.Current as App).Parameters = obj;
            // The reply is stored before navigating, and SearchResultPage casts it to string[];
            // the navigation is posted to the dispatcher so that it runs on the UI thread.
            Dispatcher.BeginInvoke(
                () =>
                    {
                        this.xNavigator.Navigate(new Uri("/XiaoRenShu/SearchResultPage.xaml", UriKind.Relative));
                    });
        }

        public void Show()
        {
            this.xMessagePrompt.Show();
        }

        #endregion
    }
}
