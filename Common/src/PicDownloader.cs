using System;
using System.IO;
using System.Net;

namespace Common
{
    /// <summary>
    /// 图片下载：one HTTP GET, the whole body handed to the success callback.
    /// </summary>
    public static class PicDownloader
    {
        public static void DownloadPic(string aUrl, Action<byte[]> aSuccess, Action aError)
        {
            GetBytes(aUrl, aSuccess, aError);
        }

        /// <summary>
        /// Like the comic reader, a failed page is tried once more with the extension swapped
        /// between jpg and png; aSuccess gets the address that answered.
        /// </summary>
        public static void DownloadComicPic(string aUrl, Action<byte[], string> aSuccess, Action aError)
        {
            string lRetryUrl = aUrl.EndsWith("jpg") ? aUrl.Remove(aUrl.Length - 3) + "png" : aUrl.Replace("png", "jpg");
            GetBytes(aUrl, e => aSuccess(e, aUrl),
                     () => GetBytes(lRetryUrl, e => aSuccess(e, lRetryUrl), aError));
        }

        private static void GetBytes(string aUrl, Action<byte[]> aSuccess, Action aError)
        {
            HttpWebRequest lRequest;
            try
            {
                lRequest = (HttpWebRequest)WebRequest.Create(aUrl);
            }
            catch (Exception)
            {
                aError();
                return;
            }
            lRequest.BeginGetResponse(aResult =>
            {
                byte[] lContent = null;
                try
                {
                    HttpWebResponse lResponse = (HttpWebResponse)lRequest.EndGetResponse(aResult);
                    using (Stream lStream = lResponse.GetResponseStream())
                    using (MemoryStream lMemoryStream = new MemoryStream())
                    {
                        if (lResponse.StatusCode == HttpStatusCode.OK)
                        {
                            lStream.CopyTo(lMemoryStream);
                            lContent = lMemoryStream.ToArray();
                        }
                    }
                }
                catch (Exception)
                {
                    lContent = null;
                }
                // The callbacks run outside the try, so a failing callback is not reported as a
                // failed download.
                if (lContent == null)
                {
                    aError();
                }
                else
                {
                    aSuccess(lContent);
                }
            }, null);
        }
    }
}
