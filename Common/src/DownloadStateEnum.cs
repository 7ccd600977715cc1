namespace Common
{
    /// <summary>
    /// 下载状态。The files name each state in more than one way; the aliases share one value.
    /// </summary>
    public enum DownloadStateEnum
    {
        NotDownload = 0,
        None = NotDownload,
        NoDownloaded = NotDownload,

        Downloaded = 1,
        Full = Downloaded,
        Completed = Downloaded,

        PartialDownload = 2,
        Partial = PartialDownload,
        Downloading = PartialDownload
    }
}
