/*
 * Holds the paging state for a message set: total item count, items per page, the current page and
 * a derived page count.
 */
namespace XXXiaoRenShu
{
    /// <summary>
    /// 消息传输对象
    /// </summary>
    public class PageInfo
    {
        #region 页面单次刷新的最大数目
        private int xCountPerPage = 0;
        #endregion
        #region 整个Information的总页数
        public int TotalPage
        {
            get
            {
                // Ceiling division that yields 0 when the page size is 0 instead of dividing by
                // zero; e.g. TotalCount 25 and CountPerPage 10 give 2 remainder 5, so 3 pages.
                return xCountPerPage==0?0:(TotalCount % xCountPerPage == 0)
                    ? (TotalCount / xCountPerPage) : (TotalCount / xCountPerPage + 1);
            }
        }
        #endregion
        #region 记录当前的页数
        private int xCurrentpage = 1;
        /// <summary>
        /// 记录当前的页数
        /// </summary>
        public int CurrentPage
        {
            get { return xCurrentpage; }
            set { xCurrentpage = value; }
        }

        
        /// <summary>
        /// 消息集的总计数
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 消息集的页面最大计数
        /// </summary>
        public int CountPerPage
        {
            get { return xCountPerPage; }
            set { xCountPerPage = value; }
        }
        #endregion
    }
}
