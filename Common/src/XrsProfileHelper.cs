/*
 * Keeps per-book records in a plain UTF-8 XML file in the application's isolated storage, loaded
 * once into memory by the single instance. Each Record element carries BookId and Title attributes
 * and the record text as its value. Insert, update and delete change only the in-memory document.
 * Nothing reaches the file until UpdateProfileDoc runs, except ClearRecrods, which saves at once.
 * New and updated records both go to the end, so document order runs from least to most recently
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace Common
{
    /// <summary>
    /// 用户按钮操作记录，数据库助手类
    /// 单例模式 只有一个实例
    /// </summary>
    public class XrsProfileHelper
    {
        private string xProfilePath = "/profile.pro";

        private XDocument xProfileDoc;

        private IsolatedStorageFile xFileProvider;

        private static XrsProfileHelper xMySelf = new XrsProfileHelper();

        public static XrsProfileHelper Instance
        {
            get
            {
                return xMySelf;
            }
        }

        /// <summary>
        /// A missing profile is created with an empty records root and the same text is parsed, so
        /// either path leaves xProfileDoc with a root element.
        /// </summary>
        private XrsProfileHelper()
        {
            xFileProvider = IsolatedStorageFile.GetUserStoreForApplication();
            if (xFileProvider.FileExists(xProfilePath))
            {
                using (var lStream = xFileProvider.OpenFile(xProfilePath, FileMode.Open, FileAccess.Read))
                {
                    this.xProfileDoc = XDocument.Load(lStream);
                }
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><records name='records'></records>");
                using (var lStream = xFileProvider.CreateFile(xProfilePath))
                {
                    byte[] mXmlData = Encoding.UTF8.GetBytes(sb.ToString());
                    lStream.Write(mXmlData, 0, mXmlData.Length);
                    lStream.Flush(true);
                }
                xProfileDoc = XDocument.Parse(sb.ToString());
            }
        }
        /// <summary>
        /// 查找数据库中图书Id的记录
        /// </summary>
        /// <param name="aId"></param>
        /// <returns></returns>
        public XElement GetXrsRecord(string aId)
        {
            // Every Record must carry a BookId attribute, or the query throws a
            // NullReferenceException; with duplicate ids only the first match is returned.
            IEnumerable<XElement> lEnumNode = from mNodes in this.xProfileDoc.Root.Elements()
                                             where mNodes.Attribute("BookId").Value == aId
                                             select mNodes;
            if (lEnumNode.Any())
            {
                return lEnumNode.First();
            }
            else
                return null;
        }
        /// <summary>
        /// 插入记录
        /// </summary>
        /// <param name="aId"></param>
        /// <param name="aRecord"></param>
        /// <param name="aTitle"></param>
        /// <returns></returns>
        public XElement InsertXrsRecord(string aId, string aRecord, string aTitle)
        {
            // No duplicate check is made: inserting an existing id adds a second record, and the
            // lookups by id then see only the first one.
            XElement mRootNode = this.xProfileDoc.Root;

            XElement mNewNodes = new XElement("Record");
            mNewNodes.SetAttributeValue("BookId", aId);
            mNewNodes.SetAttributeValue("Title", aTitle);
            mNewNodes.SetValue(aRecord);
            mRootNode.Add(mNewNodes);
            return mNewNodes;
        }
        /// <summary>
        /// 更新主数据库文件中的单本记录数据
        /// </summary>
        /// <param name="aId"></param>
        /// <param name="aRecord"></param>
        /// <returns></returns>
        public bool UpdateXrsRecord(string aId, string aRecord)
        {
            IEnumerable<XElement> lEnumNode = from mNodes in this.xProfileDoc.Root.Elements()
                                             where mNodes.Attribute("BookId").Value == aId
                                             select mNodes;
            if (lEnumNode != null && lEnumNode.Any())
            {
                XElement lFindNodes = lEnumNode.First();
                // Removing and re-adding the node moves it to the end of the root, marking it as
                // the most recent; false means no record had this id.
                lFindNodes.SetValue(aRecord);
                lFindNodes.Remove();
                this.xProfileDoc.Root.Add(lFindNodes);
                return true;
            }
            return false;
        }
        /// <summary>
        /// 删除单一记录。
        /// </summary>
        /// <param name="aBookId"></param>
        /// <returns></returns>
        public bool DeletSingleRecord(string aBookId)
        {
            IEnumerable<XElement> lEnumNodes = from mFavoNodes in xProfileDoc.Root.Elements()
                                               where mFavoNodes.Attribute("BookId").Value == aBookId
                                               select mFavoNodes;
            if (lEnumNodes.Any())
            {
                lEnumNodes.First().Remove();
                return true;
            }
            return false;
        }
        /// <summary>
        /// 软件关闭的时候，保存用户操作文档
        /// </summary>
        public bool UpdateProfileDoc()
        {
            // SetLength cuts the old file to the new size, so a shorter document leaves no stale
            // tail. It always returns true, and a write error throws instead.
            using (var lStream = xFileProvider.OpenFile(xProfilePath, FileMode.Open, FileAccess.Write))
            {
                var lXmlBytes = Encoding.UTF8.GetBytes(xProfileDoc.ToString());
                lStream.SetLength(lXmlBytes.Length);
                lStream.Write(lXmlBytes, 0, lXmlBytes.Length);
                lStream.Flush(true);
            }
            return true;
        }

        public List<XElement> GetAllRecord()
        {
            // Returns a new list in document order, with recently written records last; changing
            // the list leaves the document alone, but its elements are the live nodes.
            return this.xProfileDoc.Root.Elements().ToList();
        }

        public void ClearRecrods()
        {
            // Removes every record and writes the empty document straight away.
            this.xProfileDoc.Root.Elements().Remove();
            UpdateProfileDoc();
        }
    }
}
