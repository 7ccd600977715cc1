/*
 * Handles one registered message type by forwarding the received text as it is to the success
 * callback. None of this class's own methods use its MessageName value.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerComicIndex : BaseHandler
    {
        public ServerComicIndex(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get
            {
                return "ClientGetComicDetail";
            }
        }

        /// <summary>
        /// The obj argument is ignored; the receiver gets the full mMessage string and must do any
        /// parsing itself.
        /// </summary>
        public override void ResolveMessage(object obj)
        {
            OnSuccessCallBack(mMessage);
        }
        #endregion
    }
}
