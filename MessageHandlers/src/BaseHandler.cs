/*
 * Serves as the base for message handlers. It holds the received message text, the shared socket
 * tool, and optional success and fail callbacks. Derived classes invoke the callbacks through
 * OnSuccessCallBack and OnFailCallBack, which skip a null callback. Follow-up requests go out
 * through SendMessage, whose two-argument form prefixes the request name and a colon.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    /// <summary>
    /// One handler object is made for each server reply; HandlerIoC maps the reply key to it.
    /// </summary>
    public abstract class BaseHandler
    {
        protected string mMessage;

        protected SocketConnectTool SocketTool;

        private readonly Action<object> mSuccessCallBack;

        private readonly Action<object> mFailCallBack;

        protected BaseHandler(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
        {
            mMessage = messageContent;
            SocketTool = aSocket;
            mSuccessCallBack = aSuccessCallBack;
            mFailCallBack = aFailCallBack;
        }

        /// <summary>
        /// Request name of the follow-up message this handler sends.
        /// </summary>
        protected abstract string MessageName { get; }

        public abstract void ResolveMessage(object obj);

        protected void OnSuccessCallBack(object obj)
        {
            if (mSuccessCallBack != null)
            {
                mSuccessCallBack(obj);
            }
        }

        protected void OnFailCallBack(object obj)
        {
            if (mFailCallBack != null)
            {
                mFailCallBack(obj);
            }
        }

        protected void SendMessage(string aContent)
        {
            SocketTool.SendMessage(aContent);
        }

        protected void SendMessage(string aContent, string aMessageName)
        {
            // For example, content "abc" with the name "ClientGetXiaoRenShu" sends
            // "ClientGetXiaoRenShu:abc".
            SendMessage(aMessageName + ":" + aContent);
        }
    }
}
