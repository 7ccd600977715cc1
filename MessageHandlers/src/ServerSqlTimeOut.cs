/*
 * Handles this message type as a failure whatever the message says. It calls the fail callback
 * with a null payload, and MessageName is null because no reply is sent.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerSqlTimeOut : BaseHandler
    {
        public ServerSqlTimeOut(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        /// <summary>
        /// Neither obj nor mMessage is read, so every such message ends in the fail path.
        /// </summary>
        public override void ResolveMessage(object obj)
        {
            OnFailCallBack(null);
        }

        #region IMessageHandler Members


        protected override string MessageName
        {
            get { return null; }
        }

        #endregion
    }
}
