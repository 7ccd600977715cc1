/*
 * Keeps one TCP connection to a fixed host and port, shared through the Instance singleton. The
 * current socket and the state flags change only under xLock. Each connect and receive completion
 * first checks that its socket is still the current one, so results from a socket closed or
 * replaced meanwhile are dropped. After a connect succeeds, one receive is kept outstanding. Each
 * completed receive is decoded as one UTF-8 message for MessageReceivedEvent, and an empty or
 * failed receive ends the connection. SendMessage sends when connected; otherwise it stores the
 * text as PendingMessage and reconnects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Common
{
    /// <summary>
    /// 单例::与服务器的Socket连接
    /// <remarks>
    /// One completed receive is one message. A receive is kept outstanding while connected.
    /// </remarks>
    /// </summary>
    public class SocketConnectTool
    {
        #region (设置)

        /// <summary>
        /// 服务器地址
        /// </summary>
        private const string xSERVER_HOST = "localhost";

        private const int xSERVER_PORT = 4502;

        /// <summary>
        /// This is 65,536 bytes, and each receive allocates a fresh buffer of this size, so one
        /// receive delivers at most that many bytes.
        /// </summary>
        private const int xBUFFER_SIZE = 64 * 1024;

        #endregion

        #region (实例)

        /// <summary>
        /// The static initializer runs before Instance is first read, so the first use of the class
        /// also starts a connection attempt.
        /// </summary>
        private static readonly SocketConnectTool xMySelf = new SocketConnectTool();

        public static SocketConnectTool Instance
        {
            get { return xMySelf; }
        }

        #endregion

        #region (字段)

        private readonly object xLock = new object();

        private Socket xSocket;

        private bool xIsConnected;

        private bool xIsConnecting;

        private bool xIsReceiving;

        public Action<String, Socket, SocketAsyncEventArgs> MessageReceivedEvent;

        public Action ConnectFailtureEvent;

        public Action ClosedEvent;

        public Action ConnectSuccessEvent;

        #endregion

        #region (属性)

        /// <summary>
        /// A message sent while not connected, to be sent once the new connection is validated.
        /// </summary>
        public string PendingMessage { get; private set; }

        public bool IsMessagePendingFlag
        {
            get { return PendingMessage != null; }
        }

        #endregion

        #region (方法)

        private SocketConnectTool()
        {
            Connect();
        }

        public void SetPendingMessage(string aMessage)
        {
            PendingMessage = aMessage;
        }

        private void Connect()
        {
            Socket lSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Testing and setting xIsConnecting under one lock lets only one of several concurrent
            // callers start a connect; the others return at once.
            lock (xLock)
            {
                if (xIsConnected || xIsConnecting)
                {
                    return;
                }
                xIsConnecting = true;
                xSocket = lSocket;
            }
            SocketAsyncEventArgs lConnectArgs = new SocketAsyncEventArgs();
            lConnectArgs.RemoteEndPoint = new DnsEndPoint(xSERVER_HOST, xSERVER_PORT);
            // UserToken tags the completion with this socket, so OnConnectCompleted can tell
            // whether it is still current.
            lConnectArgs.UserToken = lSocket;
            lConnectArgs.Completed += OnConnectCompleted;
            // ConnectAsync returns false when it finished at once, and then Completed never fires,
            // so the handler is queued to the thread pool by hand.
            if (!lSocket.ConnectAsync(lConnectArgs))
            {
                ThreadPool.QueueUserWorkItem(o => OnConnectCompleted(lSocket, lConnectArgs));
            }
        }

        private void OnConnectCompleted(object sender, SocketAsyncEventArgs e)
        {
            bool lSuccess = e.SocketError == SocketError.Success;
            lock (xLock)
            {
                // A socket closed by CloseSocketConnect meanwhile is no longer ours.
                if (e.UserToken != xSocket)
                {
                    return;
                }
                xIsConnecting = false;
                xIsConnected = lSuccess;
                if (!lSuccess)
                {
                    // Clearing the socket lets the next Connect, for example one from SendMessage,
                    // start a new attempt.
                    xSocket = null;
                }
            }
            if (!lSuccess)
            {
                if (ConnectFailtureEvent != null)
                {
                    ConnectFailtureEvent();
                }
                return;
            }
            if (ConnectSuccessEvent != null)
            {
                ConnectSuccessEvent();
            }
            // The first receive starts only after ConnectSuccessEvent returns, so no
            // MessageReceivedEvent can come before it.
            BeginReceiveMessage();
        }

        /// <summary>
        /// 开始接收下一条消息；已有未完成的接收时不再开始
        /// </summary>
        public bool BeginReceiveMessage()
        {
            Socket lSocket;
            lock (xLock)
            {
                // At most one receive is outstanding at a time, which keeps messages in order; the
                // method returns false when not connected or when a receive is already pending.
                if (!xIsConnected || xIsReceiving)
                {
                    return false;
                }
                xIsReceiving = true;
                lSocket = xSocket;
            }
            SocketAsyncEventArgs lReceiveArgs = new SocketAsyncEventArgs();
            lReceiveArgs.SetBuffer(new byte[xBUFFER_SIZE], 0, xBUFFER_SIZE);
            lReceiveArgs.UserToken = lSocket;
            lReceiveArgs.Completed += OnReceiveCompleted;
            try
            {
                if (!lSocket.ReceiveAsync(lReceiveArgs))
                {
                    ThreadPool.QueueUserWorkItem(o => OnReceiveCompleted(lSocket, lReceiveArgs));
                }
            }
            catch (ObjectDisposedException)
            {
                // CloseSocketConnect may have closed the socket after the lock was released; in
                // that case no receive is started.
                return false;
            }
            return true;
        }

        private void OnReceiveCompleted(object sender, SocketAsyncEventArgs e)
        {
            Socket lSocket = (Socket)e.UserToken;
            // Zero bytes (or a broken connection) means the server closed it.
            bool lClosed = e.SocketError != SocketError.Success || e.BytesTransferred == 0;
            lock (xLock)
            {
                if (lSocket != xSocket)
                {
                    return;
                }
                xIsReceiving = false;
                if (lClosed)
                {
                    xIsConnected = false;
                    xSocket = null;
                }
            }
            // A closed connection still reaches MessageReceivedEvent, as an empty string, before
            // ClosedEvent is raised.
            string lMessage = lClosed ? string.Empty : Encoding.UTF8.GetString(e.Buffer, 0, e.BytesTransferred);
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEvent(lMessage, lSocket, e);
            }
            if (lClosed)
            {
                if (ClosedEvent != null)
                {
                    ClosedEvent();
                }
                return;
            }
            // The next receive is posted only after the handlers return, so messages are handled
            // one at a time.
            BeginReceiveMessage();
        }

        /// <summary>
        /// 发送消息；未连接时保留消息并重新连接
        /// </summary>
        public void SendMessage(string aMessage)
        {
            Socket lSocket;
            lock (xLock)
            {
                // While a connect is still under way, the socket is not used and the message goes
                // the pending route.
                lSocket = xIsConnected ? xSocket : null;
            }
            if (lSocket == null)
            {
                // Only one message is kept, so another send before the reconnect replaces it.
                SetPendingMessage(aMessage);
                Connect();
                return;
            }
            byte[] lBytes = Encoding.UTF8.GetBytes(aMessage);
            SocketAsyncEventArgs lSendArgs = new SocketAsyncEventArgs();
            lSendArgs.SetBuffer(lBytes, 0, lBytes.Length);
            lSocket.SendAsync(lSendArgs);
        }

        /// <summary>
        /// 关闭连接；ClosedEvent is not raised, so the next SendMessage connects again.
        /// </summary>
        public void CloseSocketConnect()
        {
            Socket lSocket;
            lock (xLock)
            {
                lSocket = xSocket;
                // With xSocket cleared, completions still pending for the old socket fail their
                // identity check and return without raising any event.
                xSocket = null;
                xIsConnected = false;
                xIsConnecting = false;
                xIsReceiving = false;
            }
            if (lSocket != null)
            {
                lSocket.Close();
            }
        }

        #endregion
    }
}
