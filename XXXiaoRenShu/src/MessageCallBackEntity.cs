/*
 * Holds a success callback and a fail callback as a pair; either may be null, and both can be
 * replaced after construction.
 */
using System;

namespace XXXiaoRenShu
{
    /// <summary>
    /// 消息回调：成功与失败
    /// </summary>
    public class MessageCallBackEntity
    {
        public MessageCallBackEntity(Action<Object> aScsCallBack, Action<Object> aFCallBack)
        {
            SuccessCallBack = aScsCallBack;
            FailCallBack = aFCallBack;
        }

        public Action<Object> SuccessCallBack { get; set; }

        public Action<Object> FailCallBack { get; set; }
    }
}
