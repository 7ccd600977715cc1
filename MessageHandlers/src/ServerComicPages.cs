/*
 * Forwards the received message text, without any parsing, to the success callback. MessageName
 * returns the literal text "NULL", which is a non-null string.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerComicPages : BaseHandler
    {
        public ServerComicPages(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "NULL"; }
        }

        /// <summary>
        /// The obj argument is not read; the callback always receives mMessage exactly as stored.
        /// </summary>
        public override void ResolveMessage(object obj)
        {
            OnSuccessCallBack(mMessage);
        }
        #endregion
    }
}
