/*
 * Checks the two profile helpers, which keep reading records and comic favourites as XML in the
 * isolated store, and the encrypted index format of the offline helpers. Each profile test changes
 * the helper's records in memory, then reads the saved file back with ReadXml to see what reached
 * the store. IndexFile derives from OfflineHelperBase only to reach its protected encrypt and
 * decrypt methods.
 */
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using ComicHelper;
using Common;
using Xunit;

namespace XXXiaoRenShu.Tests;

public class StorageTests
{
    [Fact]
    public void PictureBookRecords_InsertUpdateSaveDeleteClear()
    {
        var lHelper = XrsProfileHelper.Instance;
        // The second argument is the element's value, which UpdateXrsRecord later replaces.
        lHelper.InsertXrsRecord("b1", "0", "Book one");
        lHelper.InsertXrsRecord("b2", "0", "Book two");

        // Update moves the record last.
        Assert.True(lHelper.UpdateXrsRecord("b1", "5"));
        // b1 was inserted first, but after its update it comes after b2.
        Assert.Equal(new[] { "b2", "b1" }, lHelper.GetAllRecord().Select(r => r.Attribute("BookId").Value));
        Assert.False(lHelper.UpdateXrsRecord("missing", "1"));

        // The file existed when the helper loaded; saving must still reach it.
        Assert.True(lHelper.UpdateProfileDoc());
        var lSaved = ReadXml("profile.pro");
        Assert.Equal("5", lSaved.Root.Elements().Single(e => e.Attribute("BookId").Value == "b1").Value);

        Assert.True(lHelper.DeletSingleRecord("b2"));
        Assert.Null(lHelper.GetXrsRecord("b2"));
        // Clearing also rewrites the file: the root stays, without elements.
        lHelper.ClearRecrods();
        Assert.Empty(lHelper.GetAllRecord());
        Assert.Empty(ReadXml("profile.pro").Root.Elements());
    }

    [Fact]
    public void ComicRecordsAndFavourites_InsertExistingUpdates_FavouritesNotDoubled_Clear()
    {
        var lHelper = ComicProfileHelper.Instance;
        lHelper.InsertComicRecord("31", "11", "0", "Waltz", "1", "cover31");
        lHelper.InsertComicRecord("32", "21", "0", "Other", "1", "cover32");
        // Inserting an existing book updates it and moves it last.
        Assert.True(lHelper.InsertComicRecord("31", "12", "4", "Waltz", "2", "cover31"));
        Assert.Equal(new[] { "32", "31" }, lHelper.GetAllRecord().Select(r => r.Attribute("BookId").Value));
        var lRecord = lHelper.GetComicRecord("31");
        Assert.Equal(("12", "2", "4"), (lRecord.Attribute("ChapterId").Value, lRecord.Attribute("ChapterNo").Value, lRecord.Value));

        var lFirst = lHelper.InsertComicFavo("/comic/31/", "Waltz", "cover31");
        // The same link gives back the element already stored, and no second favourite is added.
        Assert.Same(lFirst, lHelper.InsertComicFavo("/comic/31/", "Waltz", "cover31"));
        Assert.Single(lHelper.GetAllFavo());
        // A new favourite is saved at once, in the favourites section.
        Assert.Single(ReadXml("ComicProfile.pro").Root.Elements("favos").Elements());

        Assert.True(lHelper.DeletSingleFavo("/comic/31/"));
        Assert.Empty(lHelper.GetAllFavo());
        lHelper.InsertComicFavo("/comic/32/", "Other", "cover32");
        lHelper.ClearRecrods();
        lHelper.ClearFavorites();
        Assert.Empty(lHelper.GetAllRecord());
        Assert.Empty(lHelper.GetAllFavo());
        // No Favo element may stay in the saved file after both clears.
        Assert.Empty(ReadXml("ComicProfile.pro").Root.Descendants("Favo"));
    }

    private sealed class IndexFile : OfflineHelperBase
    {
        public IndexFile() : base("/OfflineDownload/IndexTest") { }
        /// <summary>
        /// Public wrappers over the protected encrypt and decrypt methods, for round-trip tests.
        /// </summary>
        public byte[] Encrypt(string aXml) => EncryptXML(aXml);
        public string Decrypt(byte[] aBytes) => DencryptXML(aBytes);
    }

    [Fact]
    public void OfflineIndexFile_RoundTrips_AndCorruptBytesGiveMyCrypteException()
    {
        var lFile = new IndexFile();
        const string lXml = "<DownloadRootNode><XiaoRenShusNode Title=\"小人书\" /></DownloadRootNode>";
        byte[] lEncrypted = lFile.Encrypt(lXml);
        // The encrypted bytes must not contain the root element name as plain text.
        Assert.DoesNotContain("DownloadRootNode", System.Text.Encoding.UTF8.GetString(lEncrypted));
        Assert.Equal(lXml, lFile.Decrypt(lEncrypted));

        // Five bytes cannot be decrypted; the exception's Length reports how many were given.
        var lError = Assert.Throws<MyCrypteException>(() => lFile.Decrypt(lEncrypted.Take(5).ToArray()));
        Assert.Equal(5, lError.Length);
    }

    /// <summary>
    /// Opens the file read-only and loads it; the store and stream are disposed on return, and the
    /// XDocument stays usable.
    /// </summary>
    private static XDocument ReadXml(string aPath)
    {
        using var lStore = IsolatedStorageFile.GetUserStoreForApplication();
        using var lStream = lStore.OpenFile(aPath, FileMode.Open, FileAccess.Read);
        return XDocument.Load(lStream);
    }
}
