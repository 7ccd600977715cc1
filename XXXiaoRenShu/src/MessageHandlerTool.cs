/*
 * Routes text replies from the shared socket connection to per-key callbacks and tracks the
 * connection state as a string. The single instance wires itself into SocketConnectTool.Instance.
 * Received text comes into HandlerMessage, which takes the second '|' field as the key and builds
 * the handler type that HandlerIoC gives for it, passing in the registered success and fail
 * callbacks. Socket connect, close and failure events set ConnectStatu, which SendMessage waits
 * on. Callers register a callback before sending the request whose reply they expect.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows;
using Common;
using MessageHandlers;

namespace XXXiaoRenShu
{
    /// <summary>
    /// 单例::消息分析工具集
    /// <remarks>
    /// 使用这个工具集时，需要先实例化并注册消息反馈
    /// </remarks>
    /// </summary>
    public class MessageHandlerTool
    {
        #region (实例)

        /// <summary>
        /// Created by the static initializer, so the constructor's wiring into the socket tool runs
        /// once, before Instance first returns.
        /// </summary>
        private static MessageHandlerTool xMessageHandlerTool = new MessageHandlerTool();

        public static MessageHandlerTool Instance
        {
            get { return xMessageHandlerTool; }
        }

        #endregion

        #region (字段)

        private readonly SocketConnectTool xSocketTool;

        /// <summary>
        /// Maps a reply key to its success and fail callbacks; there is one entry per key, and a
        /// later registration overwrites it.
        /// </summary>
        private readonly Dictionary<String, MessageCallBackEntity> xMsgCBCollction;

        #endregion

        #region (属性)

        /// <summary>
        /// Read anew on every use from the running App's root frame. Socket callbacks go through
        /// its BeginInvoke so message boxes and notice changes run on that dispatcher.
        /// </summary>
        private System.Windows.Threading.Dispatcher xDispatcher
        {
            get { return (Application.Current as App).RootFrame.Dispatcher; }
        }

        public Action<String> NoticeChanged;

        private String _notice;

        public object ArgPassToHandler{ get; set; }

        public String NoticeContent
        {
            get { return _notice; }
            // Raises NoticeChanged on the caller's thread on every set, even when the text is
            // unchanged.
            private set
            {
                _notice = value;
                if (NoticeChanged != null)
                {
                    NoticeChanged(_notice);
                }
            }
        }

        ///<summary>
        ///值可以为: Unkown, Connected, Closed, Validated, Disconnected
        ///</summary>
        public string ConnectStatu { get; private set; }

        public Action ConnectFailEvent;

        public Func<Boolean> ReBeginReceiveMessageEvent;
 
        public Action<String> UnkownCommandReceived; 

        public SocketConnectTool SocketTool
        {
            get { return xSocketTool; }
        }

        private void OnReBeginReceiveMessageEvent()
        {
            if(ReBeginReceiveMessageEvent!=null)
            {
                ReBeginReceiveMessageEvent();
            }    
        }

        #endregion

        #region (方法)

        private MessageHandlerTool()
        {
            // Stays "Unkown" until the socket tool reports a connect, close or failure;
            // SendMessage waits while it does.
            ConnectStatu = "Unkown";

            xMsgCBCollction = new Dictionary<string, MessageCallBackEntity>();

            //注册几个默认的消息回调
            RegisterCallBack("ServerNeedValidateAuthority", null, null);
            // Both outcomes of validation go to OnValidateFinish, so the status becomes
            // "Validated" whichever callback the handler calls.
            RegisterCallBack("ServerValidateResult", OnValidateFinish, OnValidateFinish);
            RegisterCallBack("ServerSqlTimeOut", null, o =>
                xDispatcher.BeginInvoke(()=>
                 MessageBox.Show("服务器通信错误，请尝试重新连接\r\n如问题仍无法解决欢迎联系开发小组！")));

            UnkownCommandReceived += aString =>
                xDispatcher.BeginInvoke(() => MessageBox.Show("客户端出错，请使用最新版的客户端"));

            NoticeContent = string.Empty;

            //绑定SocketTool的处理消息的事件
            xSocketTool = SocketConnectTool.Instance;
            xSocketTool.MessageReceivedEvent = HandlerMessage;
            // HandlerMessage calls this after an unknown command or a failing handler to start the
            // next receive.
            ReBeginReceiveMessageEvent = xSocketTool.BeginReceiveMessage;
            xSocketTool.ConnectFailtureEvent = () =>xDispatcher.BeginInvoke(()=>
                {
                    MessageBox.Show("链接服务器出错，请检查网络");
                    NoticeContent = "链接服务器出错，请检查网络";
                    ConnectStatu = "Disconnected";
                });
            xSocketTool.ClosedEvent = () => ConnectStatu = "Closed";
            xSocketTool.ConnectSuccessEvent = () => ConnectStatu = "Connected";
        }

        public void OnValidateFinish(object obj)
        {
            NoticeContent = obj as string;
            ConnectStatu = "Validated";
        }

        /// <summary>
        /// 注册服务器返回的消息处理函数
        /// </summary>
        /// <param name="aKey"></param>
        /// <param name="aScsCallBack">FUNCTION：解析完消息后的回调</param>
        /// <param name="aFCallBack">FUNCTION:这个消息来自失败&错误应答</param>
        public void RegisterCallBack(String aKey, Action<Object> aScsCallBack, Action<Object> aFCallBack = null)
        {
            // Re-registering a key replaces both callbacks, so passing only a success callback
            // clears an earlier fail callback.
            if (xMsgCBCollction.ContainsKey(aKey))
            {
                xMsgCBCollction[aKey].SuccessCallBack = aScsCallBack;
                xMsgCBCollction[aKey].FailCallBack = aFCallBack;
            }
            else
            {
                xMsgCBCollction.Add(aKey, new MessageCallBackEntity(aScsCallBack, aFCallBack));
            }
        }

        /// <summary>
        /// 处理消息的回调
        /// </summary>
        /// <param name="aReceiveString">接收到的消息字符串</param>
        /// <param name="aSocket">发送消息的Socket</param>
        /// <param name="aSocketEventArgs">触发消息接收事件的Event</param>
        public void HandlerMessage(String aReceiveString, Socket aSocket, SocketAsyncEventArgs aSocketEventArgs)
        {
            //结束
            if (aReceiveString.Length == 0)
            {
                // An empty read is taken as the end of the connection, and the socket is closed
                // without further parsing.
                aSocket.Close();
                return;
            }


            //无法解析的消息
            if (aReceiveString.StartsWith("Unkown") && UnkownCommandReceived != null)
            {
                // A message starting with "Unkown" is reported and receiving restarts, yet it
                // still falls through to the header check below.
                UnkownCommandReceived(aReceiveString);
                OnReBeginReceiveMessageEvent();
            }


            //判断消息头
            if (aReceiveString.Split('|').Length > 1)
            {
                // For "A|B|C" the key is "B"; a message with no '|' is ignored.
                String aKey = aReceiveString.Split('|')[1];
                try
                {
                    // A key with no registered entry is dropped without creating a handler.
                    if (xMsgCBCollction.ContainsKey(aKey))
                    {
                        MessageCallBackEntity aCallBackEntity = xMsgCBCollction[aKey];
                        // The handler type needs a constructor taking the raw text, socket tool,
                        // event args and both callbacks, in that order. ArgPassToHandler is handed
                        // on unchanged to ResolveMessage.
                        BaseHandler aHandler =
                            (BaseHandler)
                            Activator.CreateInstance(HandlerIoC.GetHandler(aKey), aReceiveString, xSocketTool,
                                                     aSocketEventArgs, aCallBackEntity.SuccessCallBack,
                                                     aCallBackEntity.FailCallBack);
                        aHandler.ResolveMessage(ArgPassToHandler);
                    }
                }
                catch (Exception)
                {
                    // Any exception from lookup, construction or ResolveMessage is swallowed and
                    // only restarts receiving.
                    OnReBeginReceiveMessageEvent();
                }
            }
        }

        public void CloseConnect()
        {
            xSocketTool.CloseSocketConnect();
        }

        public void SendMessage(String aContent)
        {
            // Polls every two seconds on the calling thread until the connection reports a state,
            // blocking that thread meanwhile.
            while (ConnectStatu == "Unkown")
            {
                System.Threading.Thread.Sleep(2000);
            }

            // Only "Closed" stops the send here; "Disconnected", "Connected" and "Validated" all
            // go on to the socket tool.
            if (ConnectStatu == "Closed")
            {
                xDispatcher.BeginInvoke(()=>MessageBox.Show("无法连接服务器"));
                return;
            }
            
                xSocketTool.SendMessage(aContent);
        }

        #endregion

    }
}
