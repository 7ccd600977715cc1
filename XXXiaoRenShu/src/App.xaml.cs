using System;
using System.Diagnostics;
using System.IO.IsolatedStorage;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Navigation;
using Common;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Text;
using System.IO;
using System.Windows.Media.Imaging;

namespace XXXiaoRenShu
{
    public partial class App : Application
    {
        #region 成员
        /// <summary>
        /// Opened in the constructor so WriteExceptionMessage has a store before any exception is
        /// logged.
        /// </summary>
        private IsolatedStorageFile ioProvider;
        #endregion

        #region Properties
        public string[] XrsBooksPaths { get; set; }
        public string BookDescription { get; set; }
        public object Parameters { get; set; }
        public BitmapSource CaptureBitmap { get; set; }
        /// <summary>
        /// These properties carry data between pages. ComicPagesPath is set by the offline index
        /// control before navigating. XrsBooksPaths and BookDescription are set by the online index
        /// control.
        /// </summary>
        public string[] ComicPagesPath { get; set; }
        #endregion


        #region Phone applicaiton service
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }
        #endregion
        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Subscribed before the store is opened, but WriteExceptionMessage needs ioProvider,
            // which is set on the next line.
            UnhandledException += Application_UnhandledException;
            ioProvider = IsolatedStorageFile.GetUserStoreForApplication();
            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();


            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = false;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

        }

        #region 消息通知结束
        // 启动应用程序(例如，从“开始”菜单启动)时执行的代码
        // 此代码在重新激活应用程序时不执行
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            GC.Collect();
        }

        // 应用程序激活(已切换到前台)
        // 在启动新实例时不执行此代码。
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }
        //App退出时执行
        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The connection is closed on deactivation too, because Closing does not run when the
            // app goes to the background.
            MessageHandlerTool.Instance.CloseConnect();
        }
        // 退出应用时执行的代码
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            GC.Collect();
            MessageHandlerTool.Instance.CloseConnect();
        }
        #endregion


        #region Application事件
        // 导航到失败时要执行的代码
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
        }
        // 应用程序中发生了未处理异常时要执行的代码
        /// <summary>
        /// 未处理异常时发生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // e.Handled is not set, so the exception still ends the app after being logged.
            WriteExceptionMessage(e.ExceptionObject);
            GC.Collect();
        }


        public void WriteExceptionMessage(Exception aExc)
        {
            // Each crash is added to the end of the log, which the first one creates.
            using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream("logger.txt"
                , FileMode.Append, ioProvider))
            {
                string log = aExc.ToString();
                // The exception's Length is appended directly after the exception text, with no
                // separator.
                if (aExc is MyCrypteException)
                {
                    log += (aExc as MyCrypteException).Length;
                }
                // The log is written as UTF-8 bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(log);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush();
                fs.Close();
            }
        }
        #endregion


        #region Initialization

        private bool phoneApplicationInitialized;
        

        // Avoid double-initialization
        
        /// <summary>
        /// 初始化电话应用程序
        /// 
        /// Do not add any additional code to this method
        /// </summary>
        private void InitializePhoneApplication()
        {
            // Guards against creating a second frame and attaching the navigation handlers twice.
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Set only after the frame and its handlers exist.
            phoneApplicationInitialized = true;

        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
        #endregion

        
    }
}
