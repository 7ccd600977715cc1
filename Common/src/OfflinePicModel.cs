/*
 * Pairs a page number with the stored picture's address string.
 */
namespace Common
{
    /// <summary>
    /// 离线图片信息：页码与本地文件名
    /// </summary>
    public class OfflinePicModel
    {
        public int Number { get; set; }

        public string PicAddress { get; set; }
    }
}
