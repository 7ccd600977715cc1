/*
 * Reads a pipe-separated validation reply in which field 2 holds the result. On "Success" it
 * either resends the message that SocketTool has marked as pending and then clears it, or passes
 * field 3 to the success callback. Any other result calls the fail callback with fixed error text.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerValidateResult : BaseHandler
    {
        public ServerValidateResult(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "ClientGetXiaoRenShuIndex"; }
        }

        public override void ResolveMessage(object obj)
        {
            // Only a boxed true stops here; null, false or any object that is not a bool falls
            // through to parsing.
            if (obj as bool? == true) return;
            string[] ValidateResult;
            char[] splitFlag = new char[] { '|' };
            ValidateResult = mMessage.Split(splitFlag);
            // The comparison is exact and case-sensitive; for example, "a|b|Success|tok" passes
            // "tok" to the success callback when nothing is pending.
            if (ValidateResult[2] == "Success")
            {
                if (SocketTool.IsMessagePendingFlag)
                {
                    // The pending message is sent before it is cleared, so the stored text is
                    // still available when SendMessage reads it.
                    SendMessage(SocketTool.PendingMessage);
                    SocketTool.SetPendingMessage(null);
                }
                else
                {
                    // An empty field 3 is passed on as an empty string.
                    OnSuccessCallBack(string.IsNullOrEmpty(ValidateResult[3]) ? "" : ValidateResult[3]);
                }
            }
            else
            {
                OnFailCallBack("验证出错！");
            }
        }

        #endregion
    }
}
