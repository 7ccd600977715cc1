/*
 * Shows the stored reading records and favourites in three pivot tabs tagged "xrs", "comic" and
 * "favo", one page of 20 entries at a time. All three lists are read from the two profile helpers
 * when the page is built. Loading a tab fills its panel with one control per entry of the current
 * page and records the list size for paging. Holding an entry deletes it from its store and panel,
 * and the delete button clears the selected tab's store. The previous and next buttons move that
 * tab's page number and reload the tab through the same loading handler.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Common;
using ComicHelper;
using Microsoft.Phone.Controls;
using System.Windows;
using XXXiaoRenShu.UserControls;

namespace XXXiaoRenShu
{
    public partial class RecordsPage
    {
        private XrsProfileHelper xXrsProfileHelper;

        private ComicProfileHelper xComicProfileHelper;

        private String xCurrentRecordTag;

        /// <summary>
        /// Size of the list behind the last loaded tab; the next button compares against it.
        /// </summary>
        private Int32 xCurrentRecordCount;

        /// <summary>
        /// Cached at construction; a single delete reloads the matching list from its helper, so
        /// later pages reflect the deletion.
        /// </summary>
        private List<XElement> mXrsRecords;

        private List<XElement> mComicRecords;

        private List<XElement> xFavoRecords;

        private Int32 xPageSize = 20;

        /// <summary>
        /// A 1-based page number per tab tag; the keys must match the pivot items' Tag values or
        /// the lookups throw.
        /// </summary>
        private Dictionary<String, Int32> xPageIndexInfo;

        private PageHelper xPageHelper;

        // Constructor
        public RecordsPage()
        {
            InitializeComponent();
            xXrsProfileHelper = XrsProfileHelper.Instance;
            xComicProfileHelper = ComicProfileHelper.Instance;
            xPageHelper = new PageHelper(this, stpRecord);

            // Each tab starts on page 1. Pages are kept per tab, so switching tabs returns to the
            // page last shown there.
            xPageIndexInfo = new Dictionary<string, int> {{"xrs", 1}, {"comic", 1}, {"favo", 1}};

            mXrsRecords = xXrsProfileHelper.GetAllRecord();
            mComicRecords = xComicProfileHelper.GetAllRecord();
            xFavoRecords = xComicProfileHelper.GetAllFavo();

            pviTabs.LoadedPivotItem += Pivot_LoadedPivotItem;
        }

        #region （读取数据）

        void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // All tabs share this handler, and the previous and next buttons also call it with the
            // selected item.
            xCurrentRecordTag = e.Item.Tag as String;
            Int32 aCounter = 0;
            // The page window is [begin, end): page 1 covers 0–19 and page 3 covers 40–59. The
            // loop conditions also stop at the list's end, so a last page of a 45-entry list shows
            // 40–44.
            Int32 aPageBegin = (xPageIndexInfo[xCurrentRecordTag] - 1) * xPageSize;
            Int32 aPageEnd = xPageIndexInfo[xCurrentRecordTag] * xPageSize;

            switch (xCurrentRecordTag)
            {
                case "xrs":
                    xCurrentRecordCount = mXrsRecords.Count;
                    // The panel is cleared before refilling, so a reload replaces the previous
                    // page rather than appending to it.
                    stpRecord.Children.Clear();
                    for (int i = aPageBegin; i < aPageEnd && i < mXrsRecords.Count; i++)
                    {
                        ProfileRecordControl aProfileRecordControl = new ProfileRecordControl(mXrsRecords[i],
                                                                                              NavigationService, this);
                        aProfileRecordControl.Hold += RecordControlOnHold;
                        // Inserting at index 0 puts each entry above the ones before it, so the
                        // panel shows the page in reverse list order.
                        stpRecord.Children.Insert(0, aProfileRecordControl);
                        ++aCounter;
                    }
                    // Height is the row count times the fixed control height; 20 rows give 20 ×
                    // ControlHeight.
                    stpRecord.Height = aCounter * ProfileRecordControl.ControlHeight;
                    break;
                case "comic":
                    xCurrentRecordCount = mComicRecords.Count;
                    stpComic.Children.Clear();
                    for (int i = aPageBegin; i < aPageEnd && i < mComicRecords.Count; i++)
                    {
                        ComicProfileRecordControl aProfileRecordControl = new ComicProfileRecordControl(mComicRecords[i],
                                                                                                        NavigationService,
                                                                                                        xPageHelper);
                        // Holding a row goes to the shared delete handler, which tells the three
                        // control types apart by type.
                        aProfileRecordControl.Hold += RecordControlOnHold;
                        stpComic.Children.Insert(0, aProfileRecordControl);
                        ++aCounter;
                    }
                    stpComic.Height = aCounter * ComicProfileRecordControl.ControlHeight;
                    break;
                case "favo":
                    xCurrentRecordCount = xFavoRecords.Count;
                    wrpFavo.Children.Clear();
                    for (int i = aPageBegin; i < aPageEnd && i < xFavoRecords.Count; i++)
                    {
                        // The favourite control takes the cover path, title and book id joined
                        // with '&' in that order. Each of these attributes must exist, or reading
                        // Value throws.
                        ComicIndexControl aComicControl = new ComicIndexControl(xFavoRecords[i].Attribute("CoverPath").Value + @"&" +
                                                                                xFavoRecords[i].Attribute("Title").Value + @"&" +
                                                                                xFavoRecords[i].Attribute("BookId").Value,
                                                                                NavigationService, this);
                        aComicControl.Hold += RecordControlOnHold;
                        wrpFavo.Children.Insert(0, aComicControl);
                        ++aCounter;
                    }
                    // Favourites sit two to a row, so rows are half the count rounded up: 5
                    // entries give 5/2 + 5%2 = 3 rows.
                    wrpFavo.Height = (aCounter / 2 + aCounter % 2) * ComicIndexControl.ControlHeight;
                    break;
            }
        }

        void RecordControlOnHold(object sender, System.Windows.Input.GestureEventArgs gestureEventArgs)
        {
            // Cancel leaves both the store and the panel untouched.
            if (MessageBox.Show("是否删除当前记录？", "", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // The sender's type picks both the store the entry is deleted from and the panel it is
            // removed from. The single deletes change memory only, so the profile is saved, and
            // the tab's list is read again for the next page or tab change.
            if (sender is ProfileRecordControl)
            {
                xXrsProfileHelper.DeletSingleRecord((sender as ProfileRecordControl).xId);
                xXrsProfileHelper.UpdateProfileDoc();
                mXrsRecords = xXrsProfileHelper.GetAllRecord();
                xCurrentRecordCount = mXrsRecords.Count;
                stpRecord.Children.Remove(sender as ProfileRecordControl);
            }
            if (sender is ComicProfileRecordControl)
            {
                xComicProfileHelper.DeletSingleRecord((sender as ComicProfileRecordControl).xBookId);
                xComicProfileHelper.UpdateProfileDoc();
                mComicRecords = xComicProfileHelper.GetAllRecord();
                xCurrentRecordCount = mComicRecords.Count;
                stpComic.Children.Remove(sender as ComicProfileRecordControl);
            }
            if (sender is ComicIndexControl)
            {
                xComicProfileHelper.DeletSingleFavo((sender as ComicIndexControl).xBookId);
                xComicProfileHelper.UpdateProfileDoc();
                xFavoRecords = xComicProfileHelper.GetAllFavo();
                xCurrentRecordCount = xFavoRecords.Count;
                wrpFavo.Children.Remove(sender as ComicIndexControl);
            }
        }

        private void ApplicationBarIconButtonDeleteClick(object sender, EventArgs e)
        {
            if (MessageBox.Show("确定删除所有阅读记录？", "", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // A tag other than the three known ones falls to default and changes nothing. The
            // tab's list is emptied with the store.
            switch ((pviTabs.SelectedItem as PivotItem).Tag.ToString())
            {
                case "xrs":
                    xXrsProfileHelper.ClearRecrods();
                    mXrsRecords.Clear();
                    stpRecord.Children.Clear();
                    break;
                case "comic":
                    xComicProfileHelper.ClearRecrods();
                    mComicRecords.Clear();
                    stpComic.Children.Clear();
                    break;
                case "favo":
                    xComicProfileHelper.ClearFavorites();
                    xFavoRecords.Clear();
                    wrpFavo.Children.Clear();
                    break;
                default:
                    break;
            }
        }

        private void ApplicationBarIconButtonPreviewClick(object sender, EventArgs e)
        {
            // Page 1 is the lower bound; below it only a message is shown.
            if (xPageIndexInfo[xCurrentRecordTag] == 1)
            {

                MessageBox.Show("已经是第一页");
                return;
            }
            xPageIndexInfo[xCurrentRecordTag]--;
            // Reloading through the pivot handler re-reads the selected item's Tag and redraws
            // that tab.
            Pivot_LoadedPivotItem(sender, new PivotItemEventArgs(pviTabs.SelectedItem as PivotItem));
        }

        private void ApplicationBarIconButtonNextClick(object sender, EventArgs e)
        {
            // The current page is the last once its end reaches the list size. With 45 entries,
            // page 2 ends at 40 < 45 and moves on, while page 3 ends at 60 and stops. An empty
            // list stops at page 1.
            if (xPageIndexInfo[xCurrentRecordTag] * xPageSize >= xCurrentRecordCount)
            {

                MessageBox.Show("已经是最后一页");
                return;
            }
            xPageIndexInfo[xCurrentRecordTag]++;
            Pivot_LoadedPivotItem(sender, new PivotItemEventArgs(pviTabs.SelectedItem as PivotItem));
        }

        #endregion
    }
}
