/*
 * Wraps itself in a Coding4Fun MessagePrompt to ask for a page number and reports the choice
 * through JumpTrigger.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Coding4Fun.Phone.Controls;


namespace XXXiaoRenShu.UserControls
{
    public partial class JumpToControl
    {
        #region 成员
        private MessagePrompt xMessagePrompt;
        #endregion
        #region 事件
        public event Action<int> JumpTrigger;
        #endregion


        public JumpToControl(int aTotalPage, int aCurrentIndex)
        {
            InitializeComponent();

            xMessagePrompt = new MessagePrompt { IsCancelVisible = true, Body = this };
            xMessagePrompt.Completed += xMessagePrompt_Completed;

            txbCurrentTotalPage.Text = aTotalPage.ToString();
            // The incoming index is zero-based and is shown one-based, so index 0 displays as 1.
            txtIndexNumber.Text = (++aCurrentIndex).ToString();
        }


        private void xMessagePrompt_Completed(object sender, PopUpEventArgs<string, PopUpResult> e)
        {
            // Cancel and unparsable input both report -1; a parsed number is passed on as typed,
            // unchecked against the total.
            int pageIndex = -1;
            if (e.PopUpResult.Equals(PopUpResult.Ok))
            {
                if (!int.TryParse(txtPageNumber.Text, out pageIndex))
                {
                    MessageBox.Show("输入的不是有效数字");
                    // A failed parse leaves 0, which would read as page 0.
                    pageIndex = -1;
                }
            }


            if (JumpTrigger != null)
            {
                JumpTrigger(pageIndex);
            }
        }


        /// <summary>
        /// The constructor only builds the prompt, so this call is what makes it appear.
        /// </summary>
        public void Show()
        {
            xMessagePrompt.Show();
        }
    }
}
