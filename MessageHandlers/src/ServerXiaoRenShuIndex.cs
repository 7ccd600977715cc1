/*
 * Parses an index reply split on '|', where field 4 holds '$'-separated entries. It hands the
 * success callback three things: all the fields, the entries, and a delegate that sends a chosen
 * entry id under this handler's MessageName. The receiver can use that delegate later to make a
 * follow-up request.
 */
using System;
using Common;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerXiaoRenShuIndex : BaseHandler
    {
        public ServerXiaoRenShuIndex(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }


        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "ClientGetXiaoRenShu"; }
        }

        public override void ResolveMessage(object obj)
        {
            char[] splitFlag = new char[] { '|' };
            string[] MessageBlockArray;
            object[] ObjectParameter;
            MessageBlockArray = mMessage.Split(splitFlag);
            // A reply with fewer than five fields throws IndexOutOfRangeException here. For
            // example, "a|b|c|d|1$2$" gives field 4 as "1$2$".
            string ResultIndex = MessageBlockArray[4];
            char[] subSplitFlag = new char[] { '$' };
            // An empty field 4 gives an empty list, not one empty entry.
            string[] XiaoRenShuArray = ResultIndex.Split(subSplitFlag, StringSplitOptions.RemoveEmptyEntries);
            // The receiver must read this array by position: [0] all fields, [1] the entries, [2]
            // the delegate that sends an id.
            ObjectParameter = new object[] { MessageBlockArray, XiaoRenShuArray, new Action<string>(GetXiaoRenShu) };
            OnSuccessCallBack(ObjectParameter);
        }

        /// <summary>
        /// Bound to this handler instance, so a call made through the delegate uses this handler's
        /// SendMessage and MessageName.
        /// </summary>
        private void GetXiaoRenShu(string xiaoRenShuID)
        {
            SendMessage(xiaoRenShuID, MessageName);
        }

        #endregion
    }
}
