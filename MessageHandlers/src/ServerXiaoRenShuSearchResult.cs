using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    /// <summary>
    /// Parses a search reply split on '|' that must have exactly four fields. It passes fields 2
    /// and 3 to the success callback as a two-element string array. Any other count calls the fail
    /// callback with null.
    /// </summary>
    public class ServerXiaoRenShuSearchResult : BaseHandler
    {
        public ServerXiaoRenShuSearchResult(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        public override void ResolveMessage(object obj)
        {
            char[] splitFlag = new char[] { '|' };
            string[] XiaoRenShuResult = mMessage.Split(splitFlag);
            // For example, "a|b|c|d" gives ["c", "d"], while "a|b|c" or "a|b|c|d|e" fails; an
            // empty field still counts toward the four.
            if (XiaoRenShuResult.Length == 4)
            {
                string[] ResultParameter = new string[2];
                ResultParameter[0] = XiaoRenShuResult[2];
                ResultParameter[1] = XiaoRenShuResult[3];
                OnSuccessCallBack(ResultParameter);
            }
            else
            {
                OnFailCallBack(null);
            }
        }

        #region IMessageHandler Members

        /// <summary>
        /// Null because this handler sends no reply of its own.
        /// </summary>
        protected override string MessageName
        {
            get { return null; }
        }

        #endregion
    }
}
