/*
 * Gives derived classes an isolated-storage folder, created if missing, and AES encryption for
 * index XML text. The key and IV come from a fixed passphrase and salt, so every instance encrypts
 * and decrypts the same way. EncryptXML turns the text into UTF-8 bytes and then ciphertext;
 * DencryptXML reverses this and wraps a CryptographicException in MyCrypteException, which carries
 * the input length. GetPicFileStream opens a stored file for reading, or gives null when it is
 * absent.
 */
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    /// <summary>
    /// 离线助手基类：独立存储与加密的离线索引文件
    /// </summary>
    public abstract class OfflineHelperBase
    {
        /// <summary>
        /// The offline index files are AES encrypted with a key and IV derived from these two.
        /// </summary>
        private const string xPASSPHRASE = "XXXiaoRenShu.OfflineDownload";
        private static readonly byte[] xSALT = Encoding.UTF8.GetBytes("XiaoRenShuSalt");

        protected IsolatedStorageFile xFileStoreage;

        protected OfflineHelperBase(string aDirectory)
        {
            xFileStoreage = IsolatedStorageFile.GetUserStoreForApplication();
            if (!xFileStoreage.DirectoryExists(aDirectory))
            {
                xFileStoreage.CreateDirectory(aDirectory);
            }
        }

        /// <summary>
        /// 加密索引
        /// </summary>
        protected byte[] EncryptXML(string aXml)
        {
            using (AesManaged lAes = CreateAes())
            using (ICryptoTransform lEncryptor = lAes.CreateEncryptor())
            {
                byte[] lPlainBytes = Encoding.UTF8.GetBytes(aXml);
                return lEncryptor.TransformFinalBlock(lPlainBytes, 0, lPlainBytes.Length);
            }
        }

        /// <summary>
        /// 解密索引
        /// </summary>
        protected string DencryptXML(byte[] aEncrypted)
        {
            try
            {
                using (AesManaged lAes = CreateAes())
                using (ICryptoTransform lDecryptor = lAes.CreateDecryptor())
                {
                    // A wrong key, or damaged or truncated data, fails the padding check and
                    // throws CryptographicException, which callers see as MyCrypteException.
                    return Encoding.UTF8.GetString(lDecryptor.TransformFinalBlock(aEncrypted, 0, aEncrypted.Length));
                }
            }
            catch (CryptographicException e)
            {
                throw new MyCrypteException(aEncrypted.Length, e);
            }
        }

        private static AesManaged CreateAes()
        {
            // Derivation is deterministic for a given passphrase and salt. With AesManaged's
            // default 256-bit key and 128-bit block, one derived stream yields 32 key bytes and
            // then 16 IV bytes. Swapping these two lines would change both values, and existing
            // files would no longer decrypt.
            Rfc2898DeriveBytes lDerive = new Rfc2898DeriveBytes(xPASSPHRASE, xSALT);
            AesManaged lAes = new AesManaged();
            lAes.Key = lDerive.GetBytes(lAes.KeySize / 8);
            lAes.IV = lDerive.GetBytes(lAes.BlockSize / 8);
            return lAes;
        }

        /// <summary>
        /// 获取本地文件流，文件不存在时返回null
        /// </summary>
        public Stream GetPicFileStream(string aPath)
        {
            if (!xFileStoreage.FileExists(aPath))
            {
                return null;
            }
            // The caller owns the returned stream and must dispose it.
            return xFileStoreage.OpenFile(aPath, FileMode.Open, FileAccess.Read);
        }
    }
}
