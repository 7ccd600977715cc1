/*
 * Passes the received text unchanged to the success callback. MessageName returns the literal
 * string "NULL", which is not a null reference.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerComicSearchResult : BaseHandler
    {
        public ServerComicSearchResult(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "NULL"; }
        }

        /// <summary>
        /// The obj argument is not read; all parsing of mMessage is left to the callback's
        /// receiver.
        /// </summary>
        public override void ResolveMessage(object obj)
        {
            OnSuccessCallBack(mMessage);
        }
        #endregion
    }
}
