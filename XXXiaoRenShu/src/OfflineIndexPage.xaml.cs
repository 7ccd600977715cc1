/*
 * Lists downloaded picture books and comic chapters on two pivot tabs and lets the user delete
 * them. The constructor reads both download indexes once, from XrsOfflineHelper and
 * ComicOfflineHelper. Each panel's Loaded handler rebuilds its tiles from those dictionaries. A
 * tile raises an event when its own delete finishes, and the page then removes it from its panel.
 * The app bar button deletes every tile on the selected tab by calling each tile's delete handler
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Common;
using ComicHelper;
using Microsoft.Phone.Controls;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu
{
    public partial class OfflineIndexPage : PhoneApplicationPage
    {
        private Dictionary<string, XiaoRenShuOfflineModel> xXRSDic;
        private Dictionary<string, ComicBookOfflineModel> xComicDic;
        private PageHelper xPageHelper;
        private int xPageNo = 1;
        private int xPageSize = 20;
        public OfflineIndexPage()
        {
            InitializeComponent();
            // Read only here, so later Loaded events and the delete-all button work from the
            // dictionaries as they were when the page was built.
            xXRSDic = XrsOfflineHelper.Instance.GetXRSDownloadedIndex();
            xComicDic = ComicOfflineHelper.Instance.GetComicDownloadedIndex();
            xPageHelper = new PageHelper(this, LayoutRoot);
            wpnOfflineIndex.Loaded += WpnOfflineIndexOnLoaded;
            wrpComicIndex.Loaded += wrpComicIndexOnLoaded;
        }

        private void wrpComicIndexOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            wrpComicIndex.Children.Clear();
            foreach (KeyValuePair<string, ComicBookOfflineModel> valuePair in xComicDic)
            {

                string mImageUrl = valuePair.Value.PreviewImage;
                string mTitle = valuePair.Value.Title;
                foreach (var mComicChapterOfflineModel in valuePair.Value.Chapters)
                {
                    // One tile per chapter, described by an '&'-joined string of preview image,
                    // title, book id, chapter number and chapter id.
                    string mStr = mImageUrl + "&" + mTitle + "&"
                                      + mComicChapterOfflineModel.Value.BookId + "&" +
                                      mComicChapterOfflineModel.Value.ChapterNo + "&" +
                                      mComicChapterOfflineModel.Value.ChapterId;
                    var mComicLocalIndexControl = new ComicDownloadedIndexControl(mStr, NavigationService, this, wrpComicIndex);
                    mComicLocalIndexControl.DeletedFinishedEvent += ComicLocalIndexOnDeletedFinished;
                    wrpComicIndex.Children.Add(mComicLocalIndexControl);
                }
            }
            // Two tiles per row: 5 chapters give 5/2 + 5%2 = 3 rows.
            wrpComicIndex.Height = (wrpComicIndex.Children.Count / 2 + wrpComicIndex.Children.Count % 2) * ComicDownloadedIndexControl.ControlHeight;
        }

        private void ComicLocalIndexOnDeletedFinished(ComicDownloadedIndexControl aDownloadedIndexControl)
        {
            // The Contains check makes a tile that is no longer in the panel a no-op.
            if (wrpComicIndex.Children.Contains(aDownloadedIndexControl))
            {
                wrpComicIndex.Children.Remove(aDownloadedIndexControl);
            }
        }

        private void WpnOfflineIndexOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            wpnOfflineIndex.Children.Clear();
            foreach (KeyValuePair<string, XiaoRenShuOfflineModel> valuePair in xXRSDic)
            {
                // A control is created for every entry, but only downloaded ones are added.
                var mNodeControl = new OfflineIndexControl(valuePair.Value, NavigationService);
                // Only completed downloads get a tile. Insert(0) puts them in the reverse of
                // dictionary order.
                if (valuePair.Value.DownloadState == DownloadStateEnum.Downloaded)
                {
                    mNodeControl.Margin = new Thickness(0, 5, 5, 0);
                    mNodeControl.DeletedNodeEvent += DeleteNodeFromList;
                    wpnOfflineIndex.Children.Insert(0, mNodeControl);
                }
            }
            // With no tile, a text line is shown and the panel height is left as it was.
            if (wpnOfflineIndex.Children.Count == 0)
            {
                wpnOfflineIndex.Children.Add(new TextBlock { Text = "未找到已下载的小人书" });
                return;
            }
            // (count+1)/2 rounds up to whole rows of two: 5 tiles give 3 rows.
            wpnOfflineIndex.Height = (wpnOfflineIndex.Children.Count + 1) / 2 * OfflineIndexControl.ControlHeight;
        }

        private void DeleteNodeFromList(OfflineIndexControl aControl)
        {
            if (wpnOfflineIndex.Children.Contains(aControl))
            {
                wpnOfflineIndex.Children.Remove(aControl);
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("是否删除所有下载？", "", MessageBoxButton.OKCancel) ==
                MessageBoxResult.OK)
            {
                xPageHelper.LockPage();
                // The first tab is handled only when its index has entries. With an empty index no
                // branch runs, and the lock is simply released.
                if (pviTabs.SelectedIndex == 0 && xXRSDic.Count > 0)
                {
                    // Each control is unsubscribed before its delete runs, so the removal handler
                    // cannot change Children while the loop is enumerating it. The panel is
                    // cleared once, after the loop.
                    // The panel may hold only the "none found" text when no download completed.
                    foreach (OfflineIndexControl mControl in wpnOfflineIndex.Children.OfType<OfflineIndexControl>())
                    {
                        mControl.DeletedNodeEvent -= DeleteNodeFromList;
                        mControl.MniDeleteItemOnClick(null, null);
                    }
                    wpnOfflineIndex.Children.Clear();
                }
                else if (pviTabs.SelectedIndex != 0)//comic
                {
                    if (xComicDic.Count > 0)
                    {
                        // Every child is cast to ComicDownloadedIndexControl, which holds because
                        // wrpComicIndexOnLoaded adds only such tiles. As on the first tab, each
                        // tile is unsubscribed before its delete runs.
                        foreach (ComicDownloadedIndexControl mControl in
                            
                            wrpComicIndex.Children)
                        {
                            mControl.DeletedFinishedEvent -= ComicLocalIndexOnDeletedFinished;
                            mControl.mniDeleteItem_Tap(null,null);
                        }
                        wrpComicIndex.Children.Clear();
                    }
                }
                // Runs whether or not anything was deleted, balancing the LockPage above.
                xPageHelper.UnlockPage();
            }
        }
    }
}
