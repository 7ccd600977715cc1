/*
 * Handles one registered message type by passing the whole received text, unparsed, to the success
 * callback. Its MessageName value is not used by any of this class's own methods.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerComicBooks : BaseHandler
    {
        public ServerComicBooks(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get
            {
                return "ClientGetComicPages";
            }
        }
        /// <summary>
        /// The obj argument is ignored, and nothing is split here, so the receiver of the callback
        /// must parse mMessage itself.
        /// </summary>
        public override void ResolveMessage(object obj)
        {
            OnSuccessCallBack(mMessage);
        }
        #endregion
    }
}
