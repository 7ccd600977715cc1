/*
 * Keeps one XML profile in isolated storage that holds reading records and favorites, and serves
 * it through a single shared instance. The constructor loads the file, or writes and parses an
 * empty skeleton when the file is missing. Records are reached through the root's first child and
 * favorites through its last child, so every method depends on that child order. Edits change only
 * the in-memory document. Of the editing methods, only InsertComicFavo, ClearRecrods and
 * ClearFavorites call UpdateProfileDoc themselves. Other changes reach the file only when a caller
 * invokes UpdateProfileDoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Common;
using System.IO;
using System.IO.IsolatedStorage;

namespace  ComicHelper
{
    public class ComicProfileHelper
    {
        public const string ComicDomain = "http://www.imanhua.com";
        public const int CountPerPage = 48;

        XDocument xProfileDoc;
        IsolatedStorageFile xFileProvider;
        string xProfilePath = "/ComicProfile.pro";
        /// <summary>
        /// The constructor is private, so the static _myself initializer is the only place that
        /// builds an instance.
        /// </summary>
        private ComicProfileHelper()
        {
            xFileProvider = IsolatedStorageFile.GetUserStoreForApplication();


            if (xFileProvider.FileExists(xProfilePath))
            {
                using (var xFileReader = xFileProvider.OpenFile(xProfilePath, FileMode.Open, FileAccess.Read))
                {
                    xProfileDoc = XDocument.Load(xFileReader);
                }
            }
            else
            {
                // The skeleton puts records before favos, and the FirstNode and LastNode casts in
                // the methods below rely on that order.
                StringBuilder s = new StringBuilder();
                s.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>"
                + "<profiles>"
                + "<records></records>"
                + "<favos></favos>"
                + "</profiles>");

                using (var xFileWrite = xFileProvider.CreateFile(xProfilePath))
                {
                    // The same string is written as UTF-8 and then parsed, so the file and the
                    // in-memory document start out identical.
                    var sb = Encoding.UTF8.GetBytes(s.ToString());
                    xFileWrite.Write(sb, 0, sb.Length);
                    xFileWrite.Flush(true);
                }

                xProfileDoc = XDocument.Parse(s.ToString());
            }
        }
        public static ComicProfileHelper _myself = new ComicProfileHelper();

        public static ComicProfileHelper Instance
        {
            get
            {
                return _myself;
            }
        }

        /// <summary>
        /// Returns the first record whose BookId matches, or null when none does.
        /// </summary>
        public XElement GetComicRecord(string aBookId)
        {
            var xElements =
                from mNodes in ((XElement)xProfileDoc.Root.FirstNode).Elements()
                where mNodes.Attribute("BookId").Value == aBookId
                select mNodes;

            if (xElements.Any())
            {
                return xElements.First();
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Works as an upsert. An unknown BookId gets a new Record element whose text is aRecord,
        /// appended at the end. A known BookId is passed to UpdateComicRecord, which leaves Title
        /// unchanged and ignores aTitle.
        /// </summary>
        public bool InsertComicRecord(string aId, string aChapterId, string aRecord, string aTitle, string aChapterNo, string aCoverPath)
        {
            var xNodes = from mRecordNodes in ((XElement)xProfileDoc.Root.FirstNode).Elements()
                         where mRecordNodes.Attribute("BookId").Value == aId
                         select mRecordNodes;
            if (!xNodes.Any())
            {
                XElement xNewRecord = new XElement("Record");
                xNewRecord.SetAttributeValue("BookId", aId);
                xNewRecord.SetAttributeValue("Title", aTitle);
                xNewRecord.SetAttributeValue("ChapterId", aChapterId);
                xNewRecord.SetAttributeValue("ChapterNo", aChapterNo);
                xNewRecord.SetAttributeValue("CoverPath", aCoverPath);
                xNewRecord.SetValue(aRecord);
                ((XElement)xProfileDoc.Root.FirstNode).Add(xNewRecord);
                return true;
            }
            else
            {
                return UpdateComicRecord(aId, aChapterId, aRecord, aChapterNo, aCoverPath);
            }
        }
        /// <summary>
        /// Overwrites the record text and the ChapterId, ChapterNo and CoverPath attributes, keeps
        /// Title, and returns false when no record has the BookId.
        /// </summary>
        public bool UpdateComicRecord(string aId, string aChapterId, string aRecord, string aChapterNo, string aCoverPath)
        {
            var xNodes = from mNodes in ((XElement)xProfileDoc.Root.FirstNode).Elements()
                         where mNodes.Attribute("BookId").Value == aId
                         select mNodes;

            if (xNodes != null && xNodes.Any())
            {
                XElement xNode = xNodes.First();
                xNode.SetValue(aRecord);
                xNode.SetAttributeValue("ChapterId", aChapterId);
                xNode.SetAttributeValue("ChapterNo", aChapterNo);
                xNode.SetAttributeValue("CoverPath", aCoverPath);
                // Removing and re-adding moves the record to the end, so the records stay ordered
                // by last update. For example, updating A in the list A, B, C gives B, C, A.
                xNode.Remove();
                ((XElement)xProfileDoc.Root.FirstNode).Add(xNode);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes only the first matching record, and the removal stays in memory until
        /// UpdateProfileDoc runs.
        /// </summary>
        public bool DeletSingleRecord(string aBookId)
        {
            var xNodes = from mFavoNodes in ((XElement)xProfileDoc.Root.FirstNode).Elements()
                         where mFavoNodes.Attribute("BookId").Value == aBookId
                         select mFavoNodes;
            if (xNodes.Any())
            {
                xNodes.First().Remove();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first favorite whose BookId matches, or null when none does.
        /// </summary>
        public XElement GetComicFavo(string aBookId)
        {
            var xElements =
                from mFavoNodes in ((XElement)xProfileDoc.Root.LastNode).Elements()
                where mFavoNodes.Attribute("BookId").Value == aBookId
                select mFavoNodes;

            if (xElements.Any())
            {
                return xElements.First();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Removes only the first matching favorite and does not save the file.
        /// </summary>
        public bool DeletSingleFavo(string aBookId)
        {
            var xNodes = from mFavoNodes in ((XElement)xProfileDoc.Root.LastNode).Elements()
                         where mFavoNodes.Attribute("BookId").Value == aBookId
                         select mFavoNodes;
            if (xNodes.Any())
            {
                xNodes.First().Remove();
                return true;
            }
            return false;
        }

        /// <summary>
        /// If the book is already a favorite, the existing element is returned unchanged and
        /// nothing is saved. Otherwise a Favo element is appended and the file is rewritten.
        /// </summary>
        public XElement InsertComicFavo(string aBookId, string aTitle, string aCover)
        {
            var xElements = from mFavoNodes in ((XElement)xProfileDoc.Root.LastNode).Elements()
                            where mFavoNodes.Attribute("BookId").Value == aBookId
                            select mFavoNodes;
            if (xElements.Any())
            {
                return xElements.First();
            }

            XElement xNewFavo = new XElement("Favo");
            xNewFavo.SetAttributeValue("BookId", aBookId);
            xNewFavo.SetAttributeValue("Title", aTitle);
            xNewFavo.SetAttributeValue("CoverPath", aCover);

            ((XElement)xProfileDoc.Root.LastNode).Add(xNewFavo);
            UpdateProfileDoc();
            return xNewFavo;
        }

        /// <summary>
        /// FileMode.Open needs the file to exist, which the constructor ensures. The whole document
        /// is serialized and written over the old content.
        /// </summary>
        public bool UpdateProfileDoc()
        {

            using (var xFileWrite = xFileProvider.OpenFile(xProfilePath, FileMode.Open, FileAccess.Write))
            {
                var b = Encoding.UTF8.GetBytes(xProfileDoc.ToString());
                // Setting the length first cuts off any old bytes past the new content. For
                // example, a 500-byte file rewritten with 420 bytes ends at 420 instead of keeping
                // 80 stale bytes.
                xFileWrite.SetLength(b.Length);
                xFileWrite.Write(b, 0, b.Length);
                xFileWrite.Flush(true);
            }
            return true;
        }


        /// <summary>
        /// ToList builds a new list, so later additions or removals in the document do not change
        /// its membership, but its items are the live record elements.
        /// </summary>
        public List<XElement> GetAllRecord()
        {
            return ((XElement)xProfileDoc.Root.FirstNode).Elements().ToList();
        }
        public List<XElement> GetAllFavo()
        {
            return ((XElement)xProfileDoc.Root.LastNode).Elements().ToList();
        }

        /// <summary>
        /// Elements().Remove() detaches every record, and then the emptied document is written to
        /// the file.
        /// </summary>
        public void ClearRecrods()
        {
            ((XElement)xProfileDoc.Root.FirstNode).Elements().Remove();
            UpdateProfileDoc();
        }
        public void ClearFavorites()
        {
            ((XElement)xProfileDoc.Root.LastNode).Elements().Remove();
            UpdateProfileDoc();
        }
    }
}
