/*
 * Keeps an on-device library of downloaded books: an XML index, written through EncryptXML and
 * read back through DencryptXML, plus one folder of page images for each book id. The single
 * instance is built on first use. It creates the folder and an empty index file if they are
 * missing, then caches the index as models keyed by book id. DownloadXRS fetches pages one after
 * another, records each under a new book node, replaces any older node for the same id, rewrites
 * the index file and rebuilds the cache. Status lookups read the cache, while page lists and
 * deletions query the XML itself.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// 小人书离线助手类,单例模式
    /// </summary>
    public class XrsOfflineHelper : OfflineHelperBase
    {
        /// <summary>
        /// Index file; its root's first child holds one XiaoRenShuNode per book, and every reader
        /// reaches the books through Root.FirstNode.
        /// </summary>
        private const string xDATABASE_PATH = @"/OfflineDownload/database.bas";
        /// <summary>
        /// In-memory index; every change is made here first and only reaches the file when
        /// UpdateXmlDatabase rewrites it.
        /// </summary>
        private readonly XDocument xXmlDataBase;
        /// <summary>
        /// Prefix joined to each relative page path to form its download URL; the first character
        /// of that path is dropped when the file name is built.
        /// </summary>
        private const string xDOMAIN = "http://www.picturebooks.example";
        /// <summary>
        /// Cache of the index keyed by book id, read by CheckDownload, GetXRSOffineModel and the
        /// replace check in DownloadXRS, so every XML change must be followed by a rebuild or an
        /// edit of it, as DownloadXRS and DeleteXRSNode do.
        /// </summary>
        private Dictionary<string, XiaoRenShuOfflineModel> xXrsModelDic;
        private const string xXIAO_REN_SHU_DIR = @"/OfflineDownload/XiaoRenShu";
        /// <summary>
        /// Created when the class is first used, so the folder and file work in the constructor
        /// happens at that moment.
        /// </summary>
        private static readonly XrsOfflineHelper MySelf = new XrsOfflineHelper();

        /// <summary>
        /// 小人书下载完成事件
        /// </summary>
        public Action<bool> DownloadedXrsFinishEvent;

        /// <summary>
        /// 下载小人书图片错误
        /// </summary>
        public Action DownloadXrsPicErrorEvent;
        /// <summary>
        /// 图片保存完成或者已经保存的时间
        /// </summary>
        public Action<string> ImageSavedEvent;

        private XrsOfflineHelper()
            : base(xXIAO_REN_SHU_DIR)
        {
            #region 初始化文件夹与文件
            if (!this.xFileStoreage.DirectoryExists(xXIAO_REN_SHU_DIR))
            {
                this.xFileStoreage.CreateDirectory(xXIAO_REN_SHU_DIR);
            }
            // A new index is parsed from the plain string just written, so the first run needs no
            // DencryptXML round trip; an existing file is read whole and decoded before parsing.
            if (!this.xFileStoreage.FileExists(xDATABASE_PATH))
            {
                using (IsolatedStorageFileStream mFileStream = this.xFileStoreage.CreateFile(xDATABASE_PATH))
                {
                    string mXMlData = "<DownloadRootNode><XiaoRenShusNode></XiaoRenShusNode></DownloadRootNode>";
                    byte[] mXmlBytes = EncryptXML(mXMlData);
                    mFileStream.Write(mXmlBytes, 0, mXmlBytes.Length);
                    mFileStream.Flush();
                    this.xXmlDataBase = XDocument.Parse(mXMlData);
                    mFileStream.Close();
                }
            }
            else
            {
                using (IsolatedStorageFileStream mFileStream = this.xFileStoreage.OpenFile(xDATABASE_PATH, FileMode.Open, FileAccess.Read))
                {
                    byte[] mXmlBytes = new byte[mFileStream.Length];
                    mFileStream.Read(mXmlBytes, 0, mXmlBytes.Length);
                    xXmlDataBase = XDocument.Parse(DencryptXML(mXmlBytes));
                }
            }
            #endregion

            // Must follow the assignment of xXmlDataBase, since the index is built from it.
            this.xXrsModelDic = GetXRSDownloadedIndex();
        }

        /// <summary>
        /// 单例对象
        /// </summary>
        public static XrsOfflineHelper Instance
        {
            get
            {
                return XrsOfflineHelper.MySelf;
            }
        }

        /// <summary>
        /// 获取小人书下载完成清单
        /// </summary>
        public Dictionary<string, XiaoRenShuOfflineModel> GetXRSDownloadedIndex()
        {
            // Builds a new dictionary instead of editing the cache. Each book node must carry
            // Downloaded, Title and BookId attributes, or reading Value throws, and ids must be
            // unique, since Dictionary.Add throws on a repeat. A Downloaded value other than Yes,
            // No or Partial counts as NotDownload. Pictures is left empty; GetXRSPicList supplies
            // the pages.
            Dictionary<string, XiaoRenShuOfflineModel> lResultDic = new Dictionary<string, XiaoRenShuOfflineModel>();

            IEnumerable<XElement> lEnumnodes = (this.xXmlDataBase.Root.FirstNode as XElement).Elements();
            foreach (var item in lEnumnodes)
            {
                XiaoRenShuOfflineModel lXrsOffineMode = new XiaoRenShuOfflineModel();
                switch (item.Attribute("Downloaded").Value)
                {
                    case "Yes":
                        lXrsOffineMode.DownloadState = DownloadStateEnum.Downloaded;
                        break;
                    case "No":
                        lXrsOffineMode.DownloadState = DownloadStateEnum.NotDownload;
                        break;
                    case "Partial":
                        lXrsOffineMode.DownloadState = DownloadStateEnum.PartialDownload;
                        break;
                    default:
                        lXrsOffineMode.DownloadState = DownloadStateEnum.NotDownload;
                        break;
                }
                lXrsOffineMode.Title = item.Attribute("Title").Value;
                lXrsOffineMode.Id = item.Attribute("BookId").Value;
                // The description comes from the first child node when it is an element, which
                // CreateXiaoRenShuNode makes the Detail node.
                XElement lDetailNode = (item.FirstNode as XElement);
                lXrsOffineMode.Description = lDetailNode == null ? string.Empty : lDetailNode.Value;
                // A stored page path becomes its file name by dropping the first character and
                // turning '/' into '-': "/a/b/3.jpg" becomes "a-b-3.jpg", the name
                // DownloadXRSImage saved it under.
                XElement[] lNodeArray = item.Elements().ToArray();
                // Index 0 is Detail, so index 1 is the first page. A book with no page gets no
                // preview image.
                lXrsOffineMode.PreviewImage = lNodeArray.Length > 1 ? lNodeArray[1].Value.Remove(0, 1).Replace("/", "-") : string.Empty;
                lResultDic.Add(lXrsOffineMode.Id, lXrsOffineMode);
            }
            return lResultDic;
        }

        /// <summary>
        /// 获取小人书图片的列表
        /// </summary>
        /// <param name="aId"></param>
        /// <returns></returns>
        public List<OfflinePicModel> GetXRSPicList(string aId)
        {
            // First() throws InvalidOperationException when no book node has this id, so this
            // needs an id that is present in the index.
            IEnumerable<XElement> lEnumNodes = from lNodes in (this.xXmlDataBase.Root.FirstNode as XElement).Elements()
                                               where lNodes.Attribute("BookId").Value == aId
                                               select lNodes;
            return GetXRSPicList(lEnumNodes.First());

        }

        private List<OfflinePicModel> GetXRSPicList(XElement aXRSNode)
        {
            List<OfflinePicModel> lResultLists = new List<OfflinePicModel>();
            XElement[] lElementArray = aXRSNode.Elements().ToArray();
            // Starts at 1 to skip Detail; each page keeps its zero-based Number, pages stored with
            // Downloaded 0 are listed too, and PicAddress is the saved file name ready for
            // GetPicFileStream.
            for (int i = 1; i < lElementArray.Length; i++)
            {
                OfflinePicModel lDownInfo = new OfflinePicModel();
                lDownInfo.Number = int.Parse(lElementArray[i].Attribute("Number").Value);
                lDownInfo.PicAddress = lElementArray[i].Value.Remove(0, 1).Replace("/", "-");
                lResultLists.Add(lDownInfo);
            }
            // A book with no pages yields null, not an empty list.
            return lResultLists.Count > 0 ? lResultLists : null;
        }

        /// <summary>
        /// 下载小人书资源
        /// </summary>
        /// <param name="aId"></param>
        public void DownloadXRS(string aId, string[] aPicList, string aTitle, string aDescription, BackgroundWorker aBackgroundWorker = null)
        {
            // Runs synchronously, with each page blocking the calling thread until its download
            // callback fires. The node stays outside the document until every page has been tried,
            // so a cancelled download still records the pages done so far.
            var lXrsElement = CreateXiaoRenShuNode(aId, aTitle, aDescription);
            // A cancelled download, or one with a page that failed, returns false. The pages
            // fetched so far are still recorded and the book is marked Partial.
            if (DownloadXRSImage(aId, aPicList, lXrsElement, aBackgroundWorker))
            {
                lXrsElement.SetAttributeValue("Downloaded", "Yes");
            }
            else
            {
                lXrsElement.SetAttributeValue("Downloaded", "Partial");
            }

            XElement lRootNodes = ((this.xXmlDataBase.Root.FirstNode as XElement));
            // The cache decides whether an older node exists; every node with this id is removed
            // before the new one is added, keeping ids unique for GetXRSDownloadedIndex.
            if (xXrsModelDic.ContainsKey(aId))
            {
                IEnumerable<XElement> lEnumNodes = from mNodes in lRootNodes.Elements()
                                                   where mNodes.Attribute("BookId").Value == aId
                                                   select mNodes;
                lEnumNodes.Remove();
            }
            lRootNodes.Add(lXrsElement);
            // The file is written first and the cache is then rebuilt from the updated XML, so
            // CheckDownload reports the new state before the finish event is raised.
            this.UpdateXmlDatabase();
            xXrsModelDic = GetXRSDownloadedIndex();
            if (DownloadedXrsFinishEvent != null)
            {
                // Passes true only for a complete download; Partial, including a cancelled one,
                // passes false.
                this.DownloadedXrsFinishEvent(lXrsElement.Attribute("Downloaded").Value == "Yes");
            }
        }
        /// <summary>
        /// 创建小人书节点
        /// </summary>
        /// <returns></returns>
        private XElement CreateXiaoRenShuNode(string aId, string aTitle, string aDescription)
        {
            XElement lResultXrsEle = new XElement("XiaoRenShuNode");
            lResultXrsEle.SetAttributeValue("Title", aTitle);
            lResultXrsEle.SetAttributeValue("BookId", aId);
            lResultXrsEle.SetAttributeValue("Downloaded", "Partial");
            // Detail is added as the first child because the readers treat element 0 as the
            // description and count pages from 1.
            XElement lDetial = new XElement("Detail");
            lDetial.Value = aDescription;
            lResultXrsEle.Add(lDetial);
            // Downloaded ends as No here; DownloadXRSImage and DownloadXRS set the real outcome
            // afterwards.
            lResultXrsEle.SetAttributeValue("Downloaded", "No");
            return lResultXrsEle;
        }

        /// <summary>
        /// 下载小人书图像
        /// </summary>
        /// <param name="aPicList"></param>
        private bool DownloadXRSImage(string aId, string[] aPicList, XElement aImageNode, BackgroundWorker aBackgroundWorker)
        {
            // The auto-reset event turns each asynchronous download into a blocking step: WaitOne
            // returns once either callback calls Set, and the event resets itself for the next
            // page.
            using (AutoResetEvent mPicDownloadSync = new AutoResetEvent(false))
            {
                // With an empty aPicList the loop never runs and the book is marked Yes with no
                // pages; GetXRSPicList then returns null and the preview image is empty.
                bool lAllSaved = true;
                if (!xFileStoreage.DirectoryExists(xXIAO_REN_SHU_DIR + "/" + aId))
                {
                    xFileStoreage.CreateDirectory(xXIAO_REN_SHU_DIR + "/" + aId);
                }

                for (int i = 0; i < aPicList.Length; i++)
                {
                    bool lSaveResult = false;
                    // Cancellation is checked only before a page starts, so a page in flight
                    // finishes. Returning here skips the final Downloaded update, leaving
                    // DownloadXRS to mark the book Partial.
                    if (aBackgroundWorker != null && aBackgroundWorker.CancellationPending)
                    {
                        return false;
                    }

                    string lDownloadUrl = xDOMAIN + aPicList[i];
                    // Example: with aId "7" and page "/img/7/1.jpg", the URL is the domain plus
                    // that path and the file is /OfflineDownload/XiaoRenShu/7/img-7-1.jpg.
                    string mSavePath = xXIAO_REN_SHU_DIR + "/" + aId + "/" + lDownloadUrl.Replace(xDOMAIN, "").Remove(0, 1).Replace("/", "-");

                    // A file already on disk counts as saved without a new download, so calling
                    // DownloadXRS again on a Partial book only fetches the missing pages.
                    if (!xFileStoreage.FileExists(mSavePath))
                    {
                        // lSaveResult is set in the success callback before Set and read only
                        // after WaitOne; the error callback leaves it false.
                        PicDownloader.DownloadPic(lDownloadUrl, (byte[] e) =>
                        {
                            lSaveResult = SaveImageToDisk(aId, mSavePath, e);
                            mPicDownloadSync.Set();
                        }, () =>
                        {
                            if (DownloadXrsPicErrorEvent != null)
                            {
                                DownloadXrsPicErrorEvent();
                            }
                            mPicDownloadSync.Set();
                        });
                        mPicDownloadSync.WaitOne();
                    }
                    else
                    {
                        lSaveResult = true;
                        if (ImageSavedEvent != null)
                        {
                            ImageSavedEvent(mSavePath);
                        }
                    }
                    XElement lImageNode = new XElement("Pictures");
                    lImageNode.SetAttributeValue("Number", i);
                    // Each page node keeps its own 1 or 0 outcome and the raw list entry as its
                    // value; readers strip the first character when they turn it into a file name.
                    lImageNode.SetAttributeValue("Downloaded", lSaveResult? 1:0);
                    lImageNode.Value = aPicList[i];
                    aImageNode.Add(lImageNode);
                    // One failed page makes the whole result false, but the loop still goes on to
                    // the remaining pages.
                    lAllSaved = lAllSaved && lSaveResult;
                }
                // A page that failed leaves the book Partial.
                aImageNode.SetAttributeValue("Downloaded", lAllSaved ? "Yes" : "Partial");
                return lAllSaved;
            }
        }
        /// <summary>
        /// 图片下载并保存成功
        /// </summary>
        /// <param name="aId"></param>
        /// <param name="aSavePath"></param>
        /// <param name="aContentArray"></param>
        private bool SaveImageToDisk(string aId, string aSavePath, byte[] aContentArray)
        {
            // CreateFile replaces any file at this path, and Flush(true) pushes the bytes to
            // storage before the saved event fires. It returns true whenever the write finishes,
            // and a failed write throws instead.
            using (var lStream = this.xFileStoreage.CreateFile(aSavePath))
            {
                lStream.Write(aContentArray, 0, aContentArray.Length);
                lStream.Flush(true);
                lStream.Close();
            }
            if (ImageSavedEvent != null)
            {
                ImageSavedEvent(aSavePath);
            }
            return true;
        }
        /// <summary>
        /// 检查小人书是否已经下载。
        /// </summary>
        /// <param name="aId"></param>
        /// <returns></returns>
        public DownloadStateEnum CheckDownload(string aId)
        {
            // Reads the cache, not the XML; an id never downloaded, or one deleted, gives
            // NotDownload.
            if (xXrsModelDic.ContainsKey(aId))
            {
                return xXrsModelDic[aId].DownloadState;
            }
            else
            {
                return DownloadStateEnum.NotDownload;
            }
        }
        /// <summary>
        /// 获取小人书offline信息模型
        /// </summary>
        /// <param name="aId"></param>
        /// <returns></returns>
        public XiaoRenShuOfflineModel GetXRSOffineModel(string aId)
        {
            XiaoRenShuOfflineModel mXrsModel;
            // Returns the cached model itself, or null for an unknown id. Once DownloadXRS
            // rebuilds the cache, a model obtained earlier is no longer the one held there.
            if (xXrsModelDic.ContainsKey(aId))
            {
                mXrsModel = xXrsModelDic[aId];
            }
            else
            {
                mXrsModel = null;
            }
            return mXrsModel;
        }
        /// <summary>
        /// 删除小人书的offline文件夹。
        /// </summary>
        /// <param name="aId"></param>
        /// <returns></returns>
        public bool DeleteXRSNode(string aId)
        {
            IEnumerable<XElement> lEnumNodes = from lNodes in (this.xXmlDataBase.Root.FirstNode as XElement).Elements()
                                               where lNodes.Attribute("BookId").Value == aId
                                               select lNodes;
            // An unknown id returns false and touches no files.
            if (lEnumNodes.Any())
            {
                lEnumNodes.First().Remove();
                // Files are deleted one by one first because IsolatedStorageFile.DeleteDirectory
                // only removes an empty directory; the search pattern drops the leading slash.
                string[] mFiles = xFileStoreage.GetFileNames((xXIAO_REN_SHU_DIR + "/" + aId + "/*").TrimStart('/'));
                for (int i = 0; i < mFiles.Length; i++)
                {
                    xFileStoreage.DeleteFile(xXIAO_REN_SHU_DIR + "/" + aId + "/" + mFiles[i]);
                }
                xFileStoreage.DeleteDirectory(xXIAO_REN_SHU_DIR + "/" + aId);
                // The cache and the file are brought in line with the XML here, so CheckDownload
                // reports NotDownload at once.
                xXrsModelDic.Remove(aId);
                UpdateXmlDatabase();
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// 更新加密数据库
        /// </summary>
        private void UpdateXmlDatabase()
        {
            // SetLength cuts the file to the new size, so a shorter document leaves none of the
            // old bytes behind.
            using (var lStream = this.xFileStoreage.OpenFile(xDATABASE_PATH, FileMode.Open, FileAccess.Write))
            {
                var lXmlBytes = EncryptXML(xXmlDataBase.ToString());
                lStream.SetLength(lXmlBytes.Length);
                lStream.Write(lXmlBytes, 0, lXmlBytes.Length);
                lStream.Flush(true);
            }
        }

        /// <summary>
        /// 获取下载的本地图片。
        /// </summary>
        /// <param name="aId"></param>
        /// <param name="aPicAddress"></param>
        /// <returns></returns>
        public Stream GetPicFileStream(string aId, string aPicAddress)
        {
            // Expects the file name found in PicAddress, as returned by GetXRSPicList, and hands
            // the full path inside the book's folder to the base class overload.
            return this.GetPicFileStream(xXIAO_REN_SHU_DIR + "/" + aId + "/" + aPicAddress);
        }
    }
}
