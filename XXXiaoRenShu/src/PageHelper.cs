using System;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

namespace XXXiaoRenShu
{
    /// <summary>
    /// 页面锁定助手：等待服务器或本地数据时禁用页面，隐藏应用程序栏并显示进度条
    /// </summary>
    public class PageHelper
    {
        private readonly PhoneApplicationPage xPage;
        private readonly Panel xPanel;
        private readonly ProgressBar xProgressBar;
        /// <summary>
        /// The panel that holds the progress bar while the page is locked; null when unlocked.
        /// </summary>
        private Panel xLockedPanel;
        private bool xIsAppBarVisible;

        public PageHelper(PhoneApplicationPage aPage, Panel aPanel)
        {
            xPage = aPage;
            xPanel = aPanel;
            xProgressBar = new ProgressBar { IsIndeterminate = true };
        }

        public void LockPage()
        {
            LockPage(xPanel);
        }

        /// <summary>
        /// Locking again while locked moves the progress bar to aPanel and keeps the first lock's
        /// application bar state for UnlockPage.
        /// </summary>
        public void LockPage(Panel aPanel)
        {
            xPage.IsEnabled = false;
            if (xLockedPanel == null)
            {
                xIsAppBarVisible = xPage.ApplicationBar != null && xPage.ApplicationBar.IsVisible;
            }
            else
            {
                xLockedPanel.Children.Remove(xProgressBar);
            }
            if (xPage.ApplicationBar != null)
            {
                xPage.ApplicationBar.IsVisible = false;
            }
            aPanel.Children.Add(xProgressBar);
            xLockedPanel = aPanel;
        }

        public void UnlockPage()
        {
            xPage.IsEnabled = true;
            if (xLockedPanel == null)
            {
                return;
            }
            xLockedPanel.Children.Remove(xProgressBar);
            xLockedPanel = null;
            if (xPage.ApplicationBar != null)
            {
                xPage.ApplicationBar.IsVisible = xIsAppBarVisible;
            }
        }

        /// <summary>
        /// 页面是否为同一内容再次显示
        /// </summary>
        public bool IsPageReload(Func<bool> aCondition)
        {
            return aCondition();
        }
    }
}
