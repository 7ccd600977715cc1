/*
 * Holds the offline record of one book: its title, id, download state, description, preview image
 * file name and page pictures. The constructor starts Pictures as an empty list, so reading it on
 * a new instance needs no null check. The setter, however, accepts any list, including null, and
 * replaces the one made here.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.ComponentModel;

namespace Common
{
    public class XiaoRenShuOfflineModel
    {
        private List<OfflinePicModel> xPictures;

        public string Title
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// 是否被下载
        /// </summary>
        public DownloadStateEnum DownloadState
        {
            get;
            set;
        }

        /// <summary>
        /// 图书详细信息
        /// </summary>
        public string Description
        {
            get;
            set;
        }
        /// <summary>
        /// 预览图URL
        /// </summary>
        public string PreviewImage
        {
            get;
            set;
        }

        /// <summary>
        /// 该结构的关键信息
        /// </summary>
        public List<OfflinePicModel> Pictures
        {
            get { return xPictures; }
            set { xPictures = value; }
        }
        public XiaoRenShuOfflineModel()
        {
            this.xPictures = new List<OfflinePicModel>();
        }
    }
}
