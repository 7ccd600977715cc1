/*
 * Keeps an offline store of downloaded comic chapters in isolated storage. It uses an encrypted
 * XML index file, plus one directory per book and per chapter for the page images. A single shared
 * instance loads or creates the index when the type is first used, and caches it as a dictionary
 * of book models. DownloadComic adds or replaces a book and chapter node, then fetches the cover
 * and each page one at a time, blocking until each finishes. It records per-page and per-chapter
 * state, writes the index back and rebuilds the cache. Deleting a chapter removes its files and
 * node, and once a book's last chapter is gone its cover, directory and node go too; lookups read
 * either the cache or the XML directly.
 */
namespace ComicHelper
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    using Common;

    /// <summary>
    /// 漫畫離線下載幫助類別
    /// </summary>
    public class ComicOfflineHelper : OfflineHelperBase
    {
        #region Constant

        /// <summary>
        /// 漫畫數據庫XML文件位置前綴
        /// </summary>
        private const string xDATABASE_PATH = "/OfflineDownload/comicdatabase.bas";

        /// <summary>
        /// 漫畫圖片存放目錄
        /// </summary>
        private const string xCOMICDIR = "/OfflineDownload/Comic";

        /// <summary>
        /// 漫畫下載URL前綴
        /// </summary>
        private const string xDOMAIN = "http://c5.contenthost.example";

        #endregion

        #region Private Readonly Field

        /// <summary>
        /// 漫畫數據庫XML文件
        /// </summary>
        private readonly XDocument xXmlDataBase;

        #endregion

        #region Private Field

        /// <summary>
        /// 已下載的漫畫索引
        /// </summary>
        private Dictionary<string, ComicBookOfflineModel> xComicModelDic;

        #endregion

        #region Private Static Readonly Field

        /// <summary>
        /// ComicOfflineHelepr靜態依變數
        /// </summary>
        private static readonly ComicOfflineHelper MySelf = new ComicOfflineHelper();

        #endregion

        #region Private Constructor

        /// <summary>
        /// Prevents a default instance of the <see cref="ComicOfflineHelper" /> class from being created.
        /// </summary>
        private ComicOfflineHelper() : base(xCOMICDIR)
        {
            // Ensures the root image directory exists; per-book and per-chapter directories are
            // created beneath it during downloads.
            if (!this.xFileStoreage.DirectoryExists(xCOMICDIR))
            {
                this.xFileStoreage.CreateDirectory(xCOMICDIR);
            }

            // A missing index file is created with an empty skeleton, written in encrypted form;
            // otherwise the existing file is read whole and decrypted.
            if (!xFileStoreage.FileExists(xDATABASE_PATH))
            {
                using (IsolatedStorageFileStream mCreateDBFile = this.xFileStoreage.CreateFile(xDATABASE_PATH))
                {
                    // Index layout relied on throughout: the root's first child is ComicsNode,
                    // holding one ComicNode per book. Each ComicNode has Detail as its first
                    // child, followed by ChapterNode elements, and each chapter holds Pictures
                    // elements. Every cast of Root.FirstNode and every Skip(1) depends on this
                    // order.
                    var mXml = "<DownloadRootNode><ComicsNode></ComicsNode></DownloadRootNode>";
                    var mEncryXmlArray = this.EncryptXML(mXml);
                    mCreateDBFile.Write(mEncryXmlArray, 0, mEncryXmlArray.Length);
                    mCreateDBFile.Flush();
                    // The in-memory document is parsed from the plain text, not from the encrypted
                    // bytes just written.
                    this.xXmlDataBase = XDocument.Parse(mXml);
                    mCreateDBFile.Close();
                }
            }
            else
            {
                using (IsolatedStorageFileStream mDecryFile = this.xFileStoreage.OpenFile(xDATABASE_PATH, FileMode.Open, FileAccess.Read))
                {
                    // The buffer is sized to the whole file so the complete encrypted index is
                    // handed to DencryptXML at once.
                    var mEncryXmlByte = new byte[mDecryFile.Length];
                    mDecryFile.Read(mEncryXmlByte, 0, mEncryXmlByte.Length);
                    string mXml = this.DencryptXML(mEncryXmlByte);
                    this.xXmlDataBase = XDocument.Parse(mXml);
                }
            }

            // The cache is built only after xXmlDataBase has been set in either branch, because
            // GetComicDownloadedIndex reads it.
            this.xComicModelDic = this.GetComicDownloadedIndex();
        }

        #endregion

        #region Public Static Property

        /// <summary>
        /// Gets 漫畫離線下載幫助類別實體
        /// </summary>
        public static ComicOfflineHelper Instance
        {
            get
            {
                // MySelf is created by the static initializer, so the constructor's file work runs
                // once, the first time the type is used.
                return MySelf;
            }
        }

        #endregion

        #region Public Event

        /// <summary>
        /// 下載完畢事件
        /// </summary>
        public Action<bool> DownloadedComicFinishEvent;

        /// <summary>
        /// 圖片下載失敗事件
        /// </summary>
        public Action DownloadComicPicErrorEvent;

        /// <summary>
        /// 圖片存檔完成事件
        /// </summary>
        public Action<string> ImageSavedEvent;

        #endregion

        #region Public Method
        /// <summary>
        /// 取得所有下載漫畫清單
        /// </summary>
        /// <returns>return 所有已下載過的漫畫</returns>
        public Dictionary<string, ComicBookOfflineModel> GetComicDownloadedIndex()
        {
            // Builds a fresh dictionary keyed by BookId from every ComicNode; a duplicate BookId
            // in the index makes Add throw, and a missing Title or BookId attribute throws on
            // Value.
            Dictionary<string, ComicBookOfflineModel> mComicModelDic = new Dictionary<string, ComicBookOfflineModel>();
            IEnumerable<XElement> mComicNodes = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements();

            foreach (XElement item in mComicNodes)
            {
                ComicBookOfflineModel mResultComicModel = new ComicBookOfflineModel();
                mResultComicModel.Title = item.Attribute("Title").Value;
                mResultComicModel.BookId = item.Attribute("BookId").Value;
                // The first child of a book node is its Detail element, whose text is the
                // description and whose CoverPath attribute is the saved cover location.
                XElement mComicDetailNode = (XElement)item.FirstNode;
                mResultComicModel.Description = mComicDetailNode != null ? mComicDetailNode.Value : string.Empty;
                mResultComicModel.PreviewImage = mComicDetailNode.Attribute("CoverPath").Value;
                // Chapters is null when the book has no chapter nodes, because GetComicChapterList
                // returns null for an empty set.
                mResultComicModel.Chapters = this.GetComicChapterList(item);

                mComicModelDic.Add(mResultComicModel.BookId, mResultComicModel);
            }

            return mComicModelDic;
        }

        /// <summary>
        /// 取得漫畫章節資訊
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <param name="aChapterNo">漫畫章節號碼</param>
        /// <returns>return 返回漫畫章節資訊</returns>
        public ComicChapterOfflineModel GetChapterModel(string aBookId, string aChapterNo)
        {
            // Reads the XML directly rather than the cache, and matches the chapter by ChapterNo,
            // while the other lookups here match by ChapterId.
            IEnumerable<XElement> mBookNode = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements().Where(mBookNodes => mBookNodes.Attribute("BookId").Value == aBookId);

            if (mBookNode.Any())
            {
                // Skip(1) passes over the Detail element so only chapter nodes are searched.
                IEnumerable<XElement> mChapterNodes = mBookNode.First().Elements().Skip(1);
                IEnumerable<XElement> mChapterNodeDetail = mChapterNodes.Where(mComicChapterNodes => mComicChapterNodes.Attribute("ChapterNo").Value == aChapterNo);
                if (mChapterNodeDetail.Any())
                {
                    ComicChapterOfflineModel mComicChapterModel = new ComicChapterOfflineModel();
                    XElement mThisChapterNode = mChapterNodeDetail.First();

                    // Any state text other than Yes or Partial counts as NotDownload. A missing
                    // attribute throws.
                    switch (mThisChapterNode.Attribute("Downloaded").Value)
                    {
                        case "Yes":
                            mComicChapterModel.DownloadState = DownloadStateEnum.Downloaded;
                            break;
                        case "No":
                            mComicChapterModel.DownloadState = DownloadStateEnum.NotDownload;
                            break;
                        case "Partial":
                            mComicChapterModel.DownloadState = DownloadStateEnum.PartialDownload;
                            break;
                        default:
                            mComicChapterModel.DownloadState = DownloadStateEnum.NotDownload;
                            break;
                    }

                    // BookId is read from the chapter node's own attribute, which
                    // CreateChapterNode copies from the book.
                    mComicChapterModel.BookId = mThisChapterNode.Attribute("BookId").Value;
                    mComicChapterModel.ChapterId = mThisChapterNode.Attribute("ChapterId").Value;
                    mComicChapterModel.ChapterNo = mThisChapterNode.Attribute("ChapterNo").Value;
                    // Pictures is null when the chapter has no picture nodes.
                    mComicChapterModel.Pictures = this.GetComicPicList(mThisChapterNode);
                    return mComicChapterModel;
                }
            }

            return null;
        }

        /// <summary>
        /// 取得漫畫章節圖片路徑清單
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <returns>return 返回漫畫章節圖片路徑清單</returns>
        public List<OfflinePicModel> GetComicPicList(string aId, string aChapterId)
        {
            // An unknown book makes First throw InvalidOperationException here instead of
            // returning null; only an unknown chapter yields null.
            IEnumerable<XElement> mComicNode = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements().Where(
                       lBookNodes => lBookNodes.Attribute("BookId").Value == aId);

            IEnumerable<XElement> mChapterNode = mComicNode.First().Elements().Skip(1).Where(
                       lChapterNode => lChapterNode.Attribute("ChapterId").Value == aChapterId);

            if (mChapterNode.Any())
            {
                return this.GetComicPicList(mChapterNode.First());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 下載漫畫圖片
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <param name="aPicList">漫畫圖片清單</param>
        /// <param name="aTitle">漫畫標題</param>
        /// <param name="aDescription">漫畫描述</param>
        /// <param name="aCoverPath">漫畫封面</param>
        public void DownloadComic(string aId, string aChapterId, string aChapterNo, string[] aPicList, string aTitle, string aDescription, string aCoverPath, BackgroundWorker aBackgroundWorker = null)
        {
            // Order matters here. The chapter node is created and attached first so picture nodes
            // can be added to it as pages arrive. Then the state is set and the index file is
            // written. Only after that is the cache rebuilt and the finish event raised.
            XElement mChapterNode = this.CreateComicNode(aId, aChapterId, aChapterNo, aTitle, aDescription, aCoverPath);

            ////下載圖片
            if (this.DownloadComicImage(aId, aChapterId, aPicList, mChapterNode, aBackgroundWorker))
            {
                mChapterNode.SetAttributeValue("Downloaded", "Yes");
            }
            else
            {
                // A cancelled or partly failed download is stored as Partial; the picture nodes
                // already added stay in the index.
                mChapterNode.SetAttributeValue("Downloaded", "Partial");
            }

            this.UpdateXmlDatabase();
            this.xComicModelDic = this.GetComicDownloadedIndex();

            if (this.DownloadedComicFinishEvent != null)
            {
                // The event receives true only when every page was saved.
                this.DownloadedComicFinishEvent(mChapterNode.Attribute("Downloaded").Value == "Yes");
            }
        }

        /// <summary>
        /// 創建漫畫資料節點
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <param name="aChapterNo">漫畫章節號碼</param>
        /// <param name="aTitle">漫畫抬頭</param>
        /// <param name="aDescription">漫畫描述</param>
        /// <param name="aCoverPath">漫畫封面路徑</param>
        /// <returns>return 漫畫章節節點</returns>
        private XElement CreateComicNode(string aBookId, string aChapterId, string aChapterNo, string aTitle, string aDescription, string aCoverPath)
        {
            // A new book gets a ComicNode with a Detail child and a cover download; an existing
            // book keeps its node and only has the chapter added or replaced.
            IEnumerable<XElement> mComicRootNode = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements().Where(
                mBookNodes => mBookNodes.Attribute("BookId").Value == aBookId);

            XElement mComicNode;
            XElement mComicDetailNode;
            XElement mChapterNode;
            if (!mComicRootNode.Any())/* 未曾下載過的漫畫 */
            {
                // The book node also records the chapter id of the download that first created it.
                mComicNode = new XElement("ComicNode");
                mComicNode.SetAttributeValue("Title", aTitle);
                mComicNode.SetAttributeValue("BookId", aBookId);
                mComicNode.SetAttributeValue("ChapterId", aChapterId);

                mComicDetailNode = new XElement("Detail");
                mComicDetailNode.SetAttributeValue("CoverDownloaded", "No");
                // The description is stored as Detail's text content.
                mComicDetailNode.Value = aDescription;

                ////判斷路徑是否存在，不存在的話 ===> 創建路徑
                if (!this.xFileStoreage.DirectoryExists(xCOMICDIR + "/" + aBookId))
                {
                    this.xFileStoreage.CreateDirectory(xCOMICDIR + "/" + aBookId);
                }

                // The cover's file name drops everything up to the last /Cover/ or /cover/ segment
                // of the URL and turns the remaining slashes into dashes. For example, a URL
                // ending in /Cover/12/a.jpg is saved in the book's directory as 12-a.jpg.
                string mSavePath = xCOMICDIR + "/" + aBookId + "/" + Regex.Replace(aCoverPath, @"http://(\w|\W)*/(C|c)over/", "").Replace("/", "-");
                bool mCoverDownloaded = true;

                ////若不存在，下載圖片
                if (!this.xFileStoreage.FileExists(mSavePath))
                {
                    // The calling thread blocks on this event until either the success or the
                    // error callback calls Set, so the cover download completes before the node is
                    // finished. mCoverDownloaded is assigned before Set, so its value is settled
                    // when WaitOne returns.
                    AutoResetEvent mPicDownloadSync = new AutoResetEvent(false);
                    PicDownloader.DownloadPic(
                        aCoverPath,
                        (e) =>
                        {
                            this.SaveImageToDisk(mSavePath, e);
                            mPicDownloadSync.Set();
                        },
                        () =>
                        {
                            if (this.DownloadComicPicErrorEvent != null)
                            {
                                this.DownloadComicPicErrorEvent();
                            }

                            mCoverDownloaded = false;
                            mPicDownloadSync.Set();

                        });

                    mPicDownloadSync.WaitOne();
                    mPicDownloadSync.Dispose();
                }

                // A failed cover keeps its path but is recorded as not downloaded, so no file is
                // deleted for it later.
                mComicDetailNode.SetAttributeValue("CoverPath", mSavePath);
                mComicDetailNode.SetAttributeValue("CoverDownloaded", mCoverDownloaded ? "Yes" : "No");
                mComicNode.Add(mComicDetailNode);

                // The book node is attached to ComicsNode only after its Detail child is added, so
                // Detail stays first; the chapter node is appended to the book further below.
                mChapterNode = this.CreateChapterNode(aBookId, aChapterId, aChapterNo);
                ((XElement)this.xXmlDataBase.Root.FirstNode).Add(mComicNode);
            }
            else
            {
                mComicNode = mComicRootNode.First();
                IEnumerable<XElement> mComicChapterNode = mComicNode.Elements().Skip(1).Where(
                mXElement => mXElement.Attribute("ChapterId").Value == aChapterId);
                if (mComicChapterNode.Any())/* 下載過的漫畫章節，以新節點取代 */
                {
                    // Re-downloading a chapter drops the old chapter node with its picture
                    // records; image files saved again under the same names are overwritten by
                    // SaveImageToDisk.
                    mComicChapterNode.First().Remove();
                }

                mChapterNode = this.CreateChapterNode(aBookId, aChapterId, aChapterNo);
            }

            // Appending places the new chapter after Detail and after any chapters already
            // present.
            mComicNode.Add(mChapterNode);

            return mChapterNode;
        }

        /// <summary>
        /// 漫畫章節節點
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <param name="aChapterNo">漫畫章節號碼</param>
        /// <returns>return 漫畫章節節點</returns>
        private XElement CreateChapterNode(string aBookId, string aChapterId, string aChapterNo)
        {
            XElement mChapterNode = new XElement("ChapterNode");
            mChapterNode.SetAttributeValue("BookId", aBookId);
            mChapterNode.SetAttributeValue("ChapterId", aChapterId);
            mChapterNode.SetAttributeValue("ChapterNo", aChapterNo);
            // Every chapter starts as No; DownloadComicImage and DownloadComic later change it to
            // Yes or Partial.
            mChapterNode.SetAttributeValue("Downloaded", "No");

            return mChapterNode;
        }

        /// <summary>
        /// 下載漫畫圖片
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChatperId">漫畫章節ID</param>
        /// <param name="aPicList">漫畫圖片清單</param>
        /// <param name="aChapterNode">漫畫章節節點</param>
        private bool DownloadComicImage(string aId, string aChatperId, string[] aPicList, XElement aChapterNode, BackgroundWorker aBackgroundWorker)
        {
            bool mDownloaded;
            bool mAllDownloaded = true;

            // One AutoResetEvent is reused for every page: each WaitOne consumes the single Set
            // from that page's callback, so pages download strictly one after another.
            AutoResetEvent mPicDownloadSync = new AutoResetEvent(false);

            ////判斷路徑是否存在，不存在的話 ===> 創建路徑
            if (!this.xFileStoreage.DirectoryExists(xCOMICDIR + "/" + aId + "/" + aChatperId))
            {
                this.xFileStoreage.CreateDirectory(xCOMICDIR + "/" + aId + "/" + aChatperId);
            }

            // An empty aPicList skips the loop entirely and the chapter counts as fully
            // downloaded.
            for (int i = 0; i < aPicList.Length; i++)
            {
                XElement mPicNode = new XElement("Pictures");
                mDownloaded = false;

                // Cancellation is checked before each page. Returning here skips the final state
                // assignment below, so DownloadComic marks the chapter Partial.
                if (aBackgroundWorker != null && aBackgroundWorker.CancellationPending)
                {
                    mPicDownloadSync.Dispose();
                    return false;
                }

                // For example, aId b1, aChatperId c2 and page 001.jpg give the domain followed by
                // /Files/Images/b1/c2/001.jpg.
                string mPicAddress = xDOMAIN + string.Format("/Files/Images/{0}/{1}/", aId, aChatperId) + aPicList[i];

                PicDownloader.DownloadComicPic(
                    mPicAddress,
                    (e, aDownloadedPath) =>
                    {
                        // If the callback returns that same address, stripping the domain and
                        // /Files/Images/ leaves b1/c2/001.jpg. Replacing the slashes gives
                        // b1-c2-001.jpg, saved as /OfflineDownload/Comic/b1/c2/b1-c2-001.jpg. The
                        // node text keeps only the file name.
                        string mSavePath = xCOMICDIR + "/" + aId + "/" + aChatperId + "/" + aDownloadedPath.Replace(xDOMAIN, "").Replace("/Files/Images/", "").Replace("/", "-");
                        mPicNode.Value = aDownloadedPath.Replace(xDOMAIN, "").Replace("/Files/Images/", "").Replace("/", "-");
                        this.SaveImageToDisk(mSavePath, e);
                        mDownloaded = true;

                        mPicDownloadSync.Set();
                    },
                    () =>
                    {
                        // The failure path leaves mDownloaded false but still calls Set, so
                        // WaitOne returns and the loop moves on to the next page.
                        if (this.DownloadComicPicErrorEvent != null)
                        {
                            this.DownloadComicPicErrorEvent();
                        }
                        mPicDownloadSync.Set();
                    });

                mPicDownloadSync.WaitOne();
                // Every page gets a Pictures node, saved or not, with its zero-based position and
                // 1 or 0 for whether the file was written.
                mPicNode.SetAttributeValue("Number", i);
                mPicNode.SetAttributeValue("Downloaded", mDownloaded ? 1 : 0);
                aChapterNode.Add(mPicNode);
                // A single failed page makes the whole result false.
                mAllDownloaded = mAllDownloaded && mDownloaded;
            }

            // A page that failed leaves the chapter Partial.
            aChapterNode.SetAttributeValue("Downloaded", mAllDownloaded ? "Yes" : "Partial");
            mPicDownloadSync.Dispose();
            return mAllDownloaded;
        }

        /// <summary>
        /// 存檔圖片
        /// </summary>
        /// <param name="aSavePath">存檔路徑</param>
        /// <param name="aContentArray">圖片內容</param>
        private bool SaveImageToDisk(string aSavePath, byte[] aContentArray)
        {
            // CreateFile replaces any file already at the path, and Flush(true) pushes the bytes
            // to storage before the saved event is raised.
            using (IsolatedStorageFileStream mDestinationFile = this.xFileStoreage.CreateFile(aSavePath))
            {
                mDestinationFile.Write(aContentArray, 0, aContentArray.Length);
                mDestinationFile.Flush(true);
                mDestinationFile.Close();
            }

            if (this.ImageSavedEvent != null)
            {
                this.ImageSavedEvent(aSavePath);
            }

            // Always returns true; a failed write leaves through the exception thrown by the
            // stream.
            return true;
        }

        /// <summary>
        /// 檢查漫畫是否已下載過
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <returns>return 下載狀態</returns>
        public DownloadStateEnum CheckDownload(string aId, string aChapterId)
        {
            // This reads the cached dictionary, not the XML, so it reflects the last rebuild.
            // Unknown books or chapters report NotDownload.
            if (this.xComicModelDic.ContainsKey(aId) && this.xComicModelDic[aId].Chapters.ContainsKey(aChapterId))
            {
                return this.xComicModelDic[aId].Chapters[aChapterId].DownloadState;
            }

            return DownloadStateEnum.NotDownload;
        }

        /// <summary>
        /// 取得已下載的漫畫資料
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <returns>return 漫畫資料</returns>
        public ComicBookOfflineModel GetComicOffineModel(string aBookId)
        {
            ComicBookOfflineModel mResultModel;

            // Returns the cached model object itself, reflecting the last rebuild; an unknown book
            // gives null.
            if (this.xComicModelDic.ContainsKey(aBookId))
            {
                mResultModel = this.xComicModelDic[aBookId];
            }
            else
            {
                mResultModel = null;
            }

            return mResultModel;
        }

        /// <summary>
        /// 刪除指定漫畫資料(含圖片)
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <returns>return 是否的確刪除OK啦</returns>
        public bool DeleteComicBookNode(string aBookId)
        {
            // Only book nodes with a matching BookId are visited; an unknown id deletes nothing
            // and still returns true.
            var mData = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements().Where(
                        mBooks => mBooks.Attribute("BookId").Value == aBookId);

            foreach (XElement item in mData)
            {
                // Each chapter goes on its own; the last one takes the cover, the book directory
                // and the book node with it.
                foreach (XElement mChapterNode in item.Elements().Skip(1).ToList())
                {
                    // ToList copies the chapter nodes first, because each delete removes a node
                    // from the tree being enumerated.
                    this.DeleteComicChapterNode(mChapterNode);
                }

                // A book node left with no child elements at all is removed here together with its
                // directory.
                if (!item.Elements().Any())
                {
                    item.Remove();
                    this.xFileStoreage.DeleteDirectory(xCOMICDIR + "/" + aBookId);
                }
            }

            return true;
        }

        /// <summary>
        /// 刪除指定漫畫章節資料(含圖片)
        /// </summary>
        /// <param name="aBookId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <returns>return 是否的確刪除OK啦</returns>
        public bool DeleteComicChapterNode(string aBookId, string aChapterId)
        {
            IEnumerable<XElement> mComicNode = ((XElement)this.xXmlDataBase.Root.FirstNode).Elements().Where(
                       lBookNodes => lBookNodes.Attribute("BookId").Value == aBookId);

            // An unknown book makes First throw; an unknown chapter returns false without deleting
            // anything.
            IEnumerable<XElement> mChapterNode = mComicNode.First().Elements().Skip(1).Where(
                       lChapterNode => lChapterNode.Attribute("ChapterId").Value == aChapterId);

            return mChapterNode.Any() && this.DeleteComicChapterNode(mChapterNode.First());
        }

        /// <summary>
        /// 刪除指定漫畫章節資料(含圖片)
        /// </summary>
        /// <param name="aChapterNode">漫畫章節節點</param>
        /// <returns>return 是否的確刪除OK啦</returns>
        public bool DeleteComicChapterNode(XElement aChapterNode)
        {
            // The parent is captured before Remove, because a detached element no longer has one.
            // Its attributes stay readable after removal, which the DeleteImgNode call relies on.
            XElement mBookNode = aChapterNode.Parent;
            aChapterNode.Remove();
            // Deletes the chapter's image files and then its directory.
            this.DeleteImgNode(aChapterNode.Attribute("BookId").Value, aChapterNode.Attribute("ChapterId").Value);
            // A single remaining child means only Detail is left, so the last chapter is gone. The
            // cover file (when it was downloaded), the book directory and the book node are then
            // removed as well.
            if (mBookNode.Elements().Count() == 1)
            {
                if (mBookNode.Elements().First().Attribute("CoverDownloaded").Value == "Yes")
                {
                    this.xFileStoreage.DeleteFile(mBookNode.Elements().First().Attribute("CoverPath").Value);
                }

                this.xFileStoreage.DeleteDirectory(xCOMICDIR + "/" + mBookNode.Attribute("BookId").Value);
                mBookNode.Remove();
            }

            // The cache is rebuilt from the edited XML and then the index file is rewritten, so
            // both reflect the deletion.
            this.xComicModelDic = this.GetComicDownloadedIndex();
            this.UpdateXmlDatabase();
            return true;
        }

        /// <summary>
        /// 刪除指定漫畫章節資料(含圖片)
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <returns>return 是否的確刪除OK啦</returns>
        private bool DeleteImgNode(string aId, string aChapterId)
        {
            // The search pattern drops the leading slash before listing the chapter directory's
            // files. Each file is deleted before the directory, since isolated storage removes
            // only empty directories.
            string[] mDeleteFiles = this.xFileStoreage.GetFileNames((xCOMICDIR + "/" + aId + "/" + aChapterId + "/*").TrimStart('/'));
            for (int i = 0; i < mDeleteFiles.Length; i++)
            {
                this.xFileStoreage.DeleteFile(xCOMICDIR + "/" + aId + "/" + aChapterId + "/" + mDeleteFiles[i]);
            }

            this.xFileStoreage.DeleteDirectory(xCOMICDIR + "/" + aId + "/" + aChapterId);
            this.xComicModelDic.Remove(aId + "-" + aChapterId);
            return true;
        }

        /// <summary>
        /// 更新下載資料庫
        /// </summary>
        private void UpdateXmlDatabase()
        {
            // FileMode.Open needs the index file to exist, which the constructor ensures.
            // SetLength cuts the file to the new encrypted size, so a shorter index leaves no
            // trailing bytes from the previous one.
            using (IsolatedStorageFileStream mDestinationFile = this.xFileStoreage.OpenFile(xDATABASE_PATH, FileMode.Open, FileAccess.Write))
            {
                var mEncryXmlArray = this.EncryptXML(this.xXmlDataBase.ToString());
                mDestinationFile.SetLength(mEncryXmlArray.Length);
                mDestinationFile.Write(mEncryXmlArray, 0, mEncryXmlArray.Length);
                mDestinationFile.Flush(true);
            }
        }

        /// <summary>
        /// 取得圖片檔案流
        /// </summary>
        /// <param name="aId">漫畫ID</param>
        /// <param name="aChapterId">漫畫章節ID</param>
        /// <param name="aPicAddress">圖片位置</param>
        /// <returns>return 圖片檔案流</returns>
        public Stream GetPicFileStream(string aId, string aChapterId, string aPicAddress)
        {
            // Builds the full path from book, chapter and picture name, then hands it to the base
            // class overload.
            return this.GetPicFileStream(xCOMICDIR + "/" + aId + "/" + aChapterId + "/" + aPicAddress);
        }

        /// <summary>
        /// 取得章節圖片名稱清單
        /// </summary>
        /// <param name="aChapterNode">指定章節節點</param>
        /// <returns>return 章節圖片名稱清單</returns>
        private List<OfflinePicModel> GetComicPicList(XElement aChapterNode)
        {
            List<OfflinePicModel> mPicNodes = new List<OfflinePicModel>();

            // Every child of the chapter node is treated as a page; Number must parse as an
            // integer or int.Parse throws.
            var mPicNode = aChapterNode.Elements().ToArray();
            for (int i = 0; i < mPicNode.Length; i++)
            {
                OfflinePicModel mOfflinePicModel = new OfflinePicModel();

                mOfflinePicModel.Number = int.Parse(mPicNode[i].Attribute("Number").Value);
                // A value starting with a slash loses it and has the remaining slashes turned into
                // dashes, so /b1/c2/001.jpg becomes b1-c2-001.jpg. Values without the leading
                // slash are used as stored.
                if (mPicNode[i].Value.StartsWith("/"))
                {
                    mOfflinePicModel.PicAddress = mPicNode[i].Value.Remove(0, 1).Replace("/", "-");
                }
                else
                {
                    mOfflinePicModel.PicAddress = mPicNode[i].Value;
                }

                mPicNodes.Add(mOfflinePicModel);
            }

            // A chapter with no picture nodes yields null rather than an empty list.
            if (mPicNodes.Count > 0)
            {
                return mPicNodes;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 取得已存檔的漫畫章節集合
        /// </summary>
        /// <param name="aBookNode">漫畫集合</param>
        /// <returns>return 已存檔的漫畫章節集合</returns>
        private Dictionary<string, ComicChapterOfflineModel> GetComicChapterList(XElement aBookNode)
        {
            Dictionary<string, ComicChapterOfflineModel> mChapterModelList = new Dictionary<string, ComicChapterOfflineModel>();

            // Skip(1) passes over Detail. The dictionary is keyed by ChapterId, which
            // CheckDownload uses for lookup, and a duplicate ChapterId within one book makes Add
            // throw.
            foreach (XElement item in aBookNode.Elements().Skip(1))
            {
                ComicChapterOfflineModel mComicChatperModel = new ComicChapterOfflineModel();
                // Same mapping as GetChapterModel: Yes and Partial map to their states, No and any
                // other text to NotDownload.
                switch (item.Attribute("Downloaded").Value)
                {
                    case "Yes":
                        mComicChatperModel.DownloadState = DownloadStateEnum.Downloaded;
                        break;
                    case "No":
                        mComicChatperModel.DownloadState = DownloadStateEnum.NotDownload;
                        break;
                    case "Partial":
                        mComicChatperModel.DownloadState = DownloadStateEnum.PartialDownload;
                        break;
                    default:
                        mComicChatperModel.DownloadState = DownloadStateEnum.NotDownload;
                        break;
                }

                mComicChatperModel.BookId = item.Attribute("BookId").Value;
                mComicChatperModel.ChapterId = item.Attribute("ChapterId").Value;
                mComicChatperModel.ChapterNo = item.Attribute("ChapterNo").Value;
                mComicChatperModel.Pictures = this.GetComicPicList(item);

                mChapterModelList.Add(item.Attribute("ChapterId").Value, mComicChatperModel);
            }

            // A book with no chapters yields null, not an empty dictionary.
            if (mChapterModelList.Count > 0)
            {
                return mChapterModelList;
            }

            return null;
        }

        #endregion
    }
}
