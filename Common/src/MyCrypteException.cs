using System;

namespace Common
{
    /// <summary>
    /// 离线索引无法解密时抛出
    /// </summary>
    public class MyCrypteException : Exception
    {
        public MyCrypteException(int aLength, Exception aInnerException)
            : base("离线数据解密失败", aInnerException)
        {
            Length = aLength;
        }

        /// <summary>
        /// The number of bytes DencryptXML was given.
        /// </summary>
        public int Length { get; private set; }
    }
}
