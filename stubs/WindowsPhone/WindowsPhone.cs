// A plain stand-in, not Windows Phone: only the phone and Silverlight members that App.xaml.cs,
// MessageHandlerTool.cs and ServerNeedValidateAuthority.cs call, so that they build and run on
// this machine. The XAML pages are not built against it.
using System;
using System.Security.Cryptography;
using System.Text;

namespace System.Windows
{
    public class UIElement
    {
        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public UIElement RootVisual { get; set; }

        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();

        /// <summary>On the phone the XAML build generates this into App; here it loads nothing.</summary>
        protected void InitializeComponent()
        {
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception aException)
        {
            ExceptionObject = aException;
        }

        public Exception ExceptionObject { get; set; }
    }

    public static class MessageBox
    {
        public static void Show(string aText)
        {
            Console.WriteLine(aText);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>Runs each action at once on the calling thread.</summary>
    public class Dispatcher
    {
        public void BeginInvoke(Action aAction)
        {
            aAction();
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource
    {
    }
}

namespace Microsoft.Phone.Controls
{
    using System.Windows;
    using System.Windows.Navigation;

    public class PhoneApplicationFrame : UIElement
    {
        public event EventHandler<NavigationEventArgs> Navigated;

        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; } = new PhoneApplicationService();

        public IdleDetectionMode UserIdleDetectionMode { get; set; }
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>
        /// "DeviceUniqueId" is a hash of this machine's name: the same from run to run, as a
        /// phone's id is.
        /// </summary>
        public static object GetValue(string aPropertyName)
        {
            if (aPropertyName != "DeviceUniqueId")
            {
                throw new ArgumentOutOfRangeException(nameof(aPropertyName));
            }
            return SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
        }
    }
}
