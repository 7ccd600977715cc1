/*
 * Lets the user name a captured bitmap and save it to the phone's media library from inside a
 * message prompt. The constructor creates a prompt with this control as its body, shows the bitmap
 * and fills in a default name, and Show opens the prompt. When the prompt completes, an OK with a
 * valid name saves the picture. SaveComplete is raised after every completion, whether the picture
 * was saved, refused, failed or cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Common;
using Coding4Fun.Phone.Controls;
using System.IO;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework;

namespace XXXiaoRenShu
{
    public partial class SaveCaptureControl : UserControl
    {
        private MessagePrompt xMessagePrompt;

        public SaveCaptureControl(WriteableBitmap aBitmap)
        {
            InitializeComponent();
            xMessagePrompt = new MessagePrompt
            {
                IsCancelVisible = true,
                Body = this
            };
            xMessagePrompt.Completed += xMessagePrompt_Completed;
            imgCapturePic.Source = aBitmap;
            // The default name is the current date-time string with '/', ':' and spaces removed,
            // plus .jpg.
            txtSaveName.Text = DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "") + ".jpg";
        }

        void xMessagePrompt_Completed(object sender, PopUpEventArgs<string, PopUpResult> e)
        {

            if (e.PopUpResult == PopUpResult.Ok)
            {
                string saveName = txtSaveName.Text;
                // The name must pass the injection check and end in .jpg or .png. The
                // non-short-circuit & and | evaluate every check but give the same result as &&
                // and ||.
                if (!GlobalHelper.IsInjected(saveName)&(saveName.EndsWith(".jpg")|saveName.EndsWith(".png")))
                {
                    MediaLibrary mLib = new MediaLibrary();
                    MemoryStream memStream = new MemoryStream();
                    WriteableBitmap mWriteableBitmap = new WriteableBitmap(imgCapturePic.Source as BitmapSource);
                    try
                    {
                        // The image is always encoded as a 200 by 200 JPEG, even for a .png name.
                        // Any failure while saving shows a failure message instead of throwing.
                        mWriteableBitmap.SaveJpeg(memStream, 200, 200, 0, 100);
                        memStream.Seek(0, SeekOrigin.Begin);
                        mLib.SavePicture(txtSaveName.Text, memStream);
                        memStream.Close();
                        MessageBox.Show("保存成功");
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("保存失败");
                    }
                }
                else
                {
                    MessageBox.Show("文件名包含特殊字符或者不是可接受的图片(.jpg或者.png)!");
                }
            }
           
            if (SaveComplete != null)
            {
                SaveComplete();
            }
        }

        public event Action SaveComplete;
        public void Show()
        {
            xMessagePrompt.Show();
        }
    }
}
