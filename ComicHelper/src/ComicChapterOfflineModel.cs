/*
 * Plain data holder for one downloaded chapter, with its download state and a picture list that
 * the constructor creates empty.
 */
using System.Collections.Generic;
using Common;

namespace ComicHelper
{
    public class ComicChapterOfflineModel
    {
        public string BookId { get; set; }
        public string ChapterId { get; set; }
        public string ChapterNo { get; set; }
        private List<OfflinePicModel> xPictures;
        public DownloadStateEnum DownloadState { get; set; }

        public ComicChapterOfflineModel()
        {
            xPictures = new List<OfflinePicModel>();
        }

        /// <summary>
        /// The setter swaps the whole list and may set it to null.
        /// </summary>
        public List<OfflinePicModel> Pictures
        {
            get { return xPictures; }
            set { xPictures = value; }
        }

    }
}
