/*
 * Lists the search results that SearchControl left in App.Parameters as a string array, with a
 * status in element 0 and the packed records in element 1. Each '@' is removed first, and the
 * records are then split on '$'. Each record holds an id, a title and a preview image separated by
 * ';', and each becomes one index control.
 */
using System;
using System.Windows.Controls;
using Common;
using System.Windows;
using System.Windows.Ink;

namespace XXXiaoRenShu
{
    public partial class SearchResultPage
    {
        #region Constructors / Destructors

        public SearchResultPage()
        {
            this.InitializeComponent();
            Loaded += this.SearchResult_Loaded;
        }

        #endregion

        #region Methods

        private void SearchResult_Loaded(object sender, RoutedEventArgs e)
        {
            var parameters = (Application.Current as App).Parameters as string[];
            var mTmpString = parameters[0];
            // "@1;A;a.jpg$2;B;b.jpg" gives two records and a count of 2; element 1 must not be
            // null, even when the status is NoResult.
            var mResults = parameters[1].Replace("@", "").Split('$');
            if (mTmpString == "NoResult")
                txtSearchResult.Text = "抱歉，没有找到您想要的信息！";
            else
                txtSearchResult.Text = string.Format("共找到{0}个结果", mResults.Length);
            // NoResult comes with one empty record, which is not a result.
            if (mTmpString != "NoResult")
                DisplayResult(mResults);
        }

        /// <summary>
        /// Stops at the first record with fewer than three fields. Controls already added stay on
        /// the page. Loaded fires again on coming back, so the panel is emptied first.
        /// </summary>
        private void DisplayResult(string[] mResults)
        {
            string[] mTmpArray;
            XiaoRenShuIndexControl mTmpControl = null;
            stpResultZone.Children.Clear();
            for (var i = 0; i < mResults.Length; i++)
            {
                // Fields past the third are ignored.
                mTmpArray = mResults[i].Split(';');
                if (mTmpArray.Length < 3)
                {
                    Dispatcher.BeginInvoke(
                        () => { MessageBox.Show("搜索结果错误！"); });
                    IsEnabled = true;
                    return;
                }

                mTmpControl = new XiaoRenShuIndexControl(NavigationService, this, false);
                mTmpControl.BookId = mTmpArray[0];
                mTmpControl.Title = mTmpArray[1];
                mTmpControl.PreviewImg = mTmpArray[2];
                stpResultZone.Children.Add(mTmpControl);
                // The page stays disabled while controls are added and is enabled again on either
                // exit.
                IsEnabled = false;
            }
            // 100 per record, e.g. two records give 200; an early return leaves the height
            // unchanged.
            stpResultZone.Height = 100 * mResults.Length;
            IsEnabled = true;
        }

        #endregion
    }
}
