/*
 * Plain data holder for a downloaded comic book, with its chapters kept in a dictionary that the
 * constructor creates empty.
 */
using System.Collections.Generic;

namespace ComicHelper
{
    public class ComicBookOfflineModel
    {
        public string Title { get; set; }
        public string BookId { get; set; }
        private Dictionary<string, ComicChapterOfflineModel> xChapters;
        public string Description { get; set; }
        public string PreviewImage { get; set; }
        /// <summary>
        /// The setter replaces the whole dictionary and accepts null, so code that reads it cannot
        /// assume it is non-null.
        /// </summary>
        public Dictionary<string, ComicChapterOfflineModel> Chapters
        {
            get { return xChapters; }
            set { xChapters = value; }
        }

        public ComicBookOfflineModel()
        {
            Chapters = new Dictionary<string, ComicChapterOfflineModel>();
        }
    }
}
