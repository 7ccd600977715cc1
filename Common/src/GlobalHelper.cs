using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// 全局助手：页面之间共享的值与输入检查
    /// </summary>
    public static class GlobalHelper
    {
        /// <summary>
        /// Characters the server protocol or a file name cannot carry, or that mark an injection.
        /// </summary>
        private static readonly char[] xINJECTED_CHARS = { '\'', '"', ';', '|', '$', '@', '&', '<', '>', '%', '*', '?', '\\', '/', ':' };

        /// <summary>
        /// 刚下载完成的漫画章节Id
        /// </summary>
        public static string DownloadedChapterId;

        /// <summary>
        /// 漫画详细页：章节地址 -> 章节名称
        /// </summary>
        public static Dictionary<string, string> ComicChaptersMapForDetailPage = new Dictionary<string, string>();

        /// <summary>
        /// 检查输入是否含有非法字符
        /// </summary>
        public static bool IsInjected(string aText)
        {
            return aText.IndexOfAny(xINJECTED_CHARS) >= 0 || aText.Contains("--");
        }
    }
}
