// The start, doing the phone's part and no more: the phone creates App and shows StartupPage,
// which takes MessageHandlerTool.Instance and shows its NoticeContent.
using System;
using System.Threading;

namespace XXXiaoRenShu.Start
{
    public static class Program
    {
        public static int Main()
        {
            new App();
            MessageHandlerTool lTool = MessageHandlerTool.Instance;
            // Connecting and validating the device run on their own; wait for them (10 s at most).
            for (int i = 0; i < 100 && lTool.ConnectStatu != "Validated" && lTool.ConnectStatu != "Disconnected"; i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("ConnectStatu: " + lTool.ConnectStatu);
            Console.WriteLine("NoticeContent: " + lTool.NoticeContent);
            // As App's Closing handler does.
            lTool.CloseConnect();
            return lTool.ConnectStatu == "Validated" ? 0 : 1;
        }
    }
}
