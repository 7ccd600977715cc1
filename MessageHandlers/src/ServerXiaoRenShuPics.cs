/*
 * Parses a reply split on '|' that must have exactly six fields. It returns fields 2 to 5 through
 * the success callback, with field 2 split further on '@'. Any other field count calls the fail
 * callback with null.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerXiaoRenShuPics : BaseHandler
    {
        public ServerXiaoRenShuPics(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "NULL"; }
        }

        public override void ResolveMessage(object obj)
        {
            // The four slots are filled by position, and the receiver must read them in the same
            // order.
            object[] ResultParameters = new object[4];
            char[] splitFlag = new char[] { '|' };
            string[] XiaoRenShuResult = mMessage.Split(splitFlag);
            // For example, "a|b|p1@p2|x|y|z" gives [["p1","p2"], "x", "y", "z"]; fields 0 and 1
            // are dropped. Five or seven fields take the fail path.
            if (XiaoRenShuResult.Length == 6)
            {
                char[] subSplitFlag = new char[] { '@' };
                ResultParameters[0] = XiaoRenShuResult[2].Split(subSplitFlag);
                ResultParameters[1] = XiaoRenShuResult[3];
                ResultParameters[2] = XiaoRenShuResult[4];
                ResultParameters[3] = XiaoRenShuResult[5];
                OnSuccessCallBack(ResultParameters);
            }
            else
            {
                OnFailCallBack(null);
            }
        }

        #endregion
    }
}
