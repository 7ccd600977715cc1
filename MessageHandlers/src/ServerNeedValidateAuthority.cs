/*
 * Answers a request for validation by building a pipe-separated string from the device's unique id
 * bytes. It sends that string with this handler's MessageName, and it never calls either callback.
 */
using System;
using Common;
using Microsoft.Phone.Info;
using System.Net.Sockets;

namespace MessageHandlers
{
    public class ServerNeedValidateAuthority : BaseHandler
    {
        public ServerNeedValidateAuthority(string messageContent, SocketConnectTool aSocket, SocketAsyncEventArgs aSocketEventArgs, Action<object> aSuccessCallBack, Action<object> aFailCallBack)
            : base(messageContent, aSocket, aSocketEventArgs, aSuccessCallBack, aFailCallBack)
        {
        }

        #region IMessageHandler Members

        protected override string MessageName
        {
            get { return "ClientValidateAuthority"; }
        }

        public override void ResolveMessage(object obj)
        {
            // The property value is cast straight to byte[]; a value of any other type throws
            // InvalidCastException here.
            byte[] UniqueIdByteArray = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
            string UniqueId = string.Empty;
            string CurrentString;
            // Each byte is written as exactly three decimal digits, padded with leading zeros, so
            // N bytes give 3N digits that can be cut back into bytes three at a time; for example,
            // bytes 7, 42 and 255 give "007042255".
            foreach (byte item in UniqueIdByteArray)
            {
                CurrentString = item.ToString();
                if (CurrentString.Length == 1)
                {
                    CurrentString = "00" + CurrentString;
                }
                else if (CurrentString.Length == 2)
                {
                    CurrentString = "0" + CurrentString;
                }
                UniqueId += CurrentString;
            }
            // With the example id, this gives "1.2.1|serialcode|007042255|WP7|", ending with a
            // trailing pipe.
            string ValidateMessage = string.Format("{0}|serialcode|{1}|WP7|", "1.2.1", UniqueId);
            SendMessage(ValidateMessage, MessageName);
        }

        #endregion
    }
}
