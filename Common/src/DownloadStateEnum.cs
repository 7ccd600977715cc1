/*
 * Marks something as not, fully or partly downloaded, stored as 0, 1 or 2.
 */
namespace Common
{
    /// <summary>
    /// 下载状态
    /// </summary>
    public enum DownloadStateEnum
    {
        NotDownload = 0,

        Downloaded = 1,

        PartialDownload = 2
    }
}
