/*
 * Lets the user pan and pinch a captured bitmap under a dimmed overlay that leaves a clear frame,
 * then crops the part inside the frame and hands it to a save popup. Loaded sets up the image and
 * the overlay and wires pinch, drag and tap on the image's gesture listener. Pinch and drag change
 * the shared transform, and tap reads that transform to crop. While the popup is open the handlers
 * are unbound; its SaveComplete callback binds them again and sets a flag so that the next tap is
 * ignored instead of cropping again.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace XXXiaoRenShu
{
    using System.Windows.Controls;

    using Microsoft.Phone.Controls;

    /// <summary>
    /// 漫画截图页面
    /// </summary>
    public partial class CapturePage
    {
        /// <summary>
        /// Scale at the start of the current pinch; each delta multiplies this value, not the
        /// running scale.
        /// </summary>
        private double xInitialScale;
        private GestureListener gslImgGstListener;
        /// <summary>
        /// Set when the save popup completes; the next tap only clears it and returns.
        /// </summary>
        private bool xIsFromControl;

        public CapturePage()
        {
            this.InitializeComponent();
            // Replaced in Loaded by the listener attached to mainImage, so handlers are only ever
            // bound to that one.
            this.gslImgGstListener = new GestureListener();
            this.mainImage.Loaded += this.MainImage_Loaded;
            this.xIsFromControl = false;
        }

        private void MainImage_Loaded(object sender, RoutedEventArgs e)
        {
            this.mainImage.Source = (Application.Current as App).CaptureBitmap;
            this.mainImage.Width = 800;
            this.mainImage.Height = 600;
            var bmp = new WriteableBitmap(480, 800);
            bmp.FillRectangle(0, 0, 480, 800, Colors.Black);
            // Black fill first, then a fully transparent area from (40,140), so at 0.4 opacity
            // everything outside the frame is dimmed.
            bmp.FillRectangle(40, 140, 400, 540, Color.FromArgb(0, 0, 0, 0));
            var layoutImage = new Image
            {
                Source = bmp,
                Opacity = 0.4,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 0),
                Width = 480,
                Height = 800
            };
            this.cvsContainer.Children.Add(layoutImage);
            this.gslImgGstListener = GestureService.GetGestureListener(this.mainImage);
            this.BindImageGestureHandler();
        }

        private void UnBindImageGestureHandler()
        {
            this.gslImgGstListener.PinchStarted -= this.OnPinchStarted;
            this.gslImgGstListener.PinchDelta -= this.OnPinchDelta;
            this.gslImgGstListener.DragDelta -= this.GestureListener_DragDelta;
            this.gslImgGstListener.Tap -= this.GslImgGstListenerOnTap;
        }

        private void GslImgGstListenerOnTap(object sender, GestureEventArgs eventArgs)
        {
            if (this.xIsFromControl)
            {
                this.xIsFromControl = false;
                return;
            }

            var trans = new Point { X = this.transform.TranslateX, Y = this.transform.TranslateY };
            // The image's top-left corner must be at or above and left of the frame corner
            // (40,140); e.g. a translation of (50, 100) is refused because 50 > 40.
            if (trans.X > 40 || trans.Y > 140)
            {
                MessageBox.Show("图片没有全部都截取框内，请重新移动图片");
                return;
            }
            this.UnBindImageGestureHandler();
            // The bitmap has the frame's size, 400 x 540.
            var tempBmp = new WriteableBitmap(400, 540);
            // Frame corner in image coordinates: a translation of (-60, 20) gives (100, 120), and
            // rendering with the negated offset moves that image pixel to the bitmap's origin.
            var point = new Point { X = 40 - trans.X, Y = 140 - trans.Y };
            // Scale is folded into Width and Height and then reset to 1, so the crop sees the
            // image at its shown size without the scale transform also applying on top of it.
            this.mainImage.Height *= this.transform.ScaleY;
            this.mainImage.Width *= this.transform.ScaleX;
            this.transform.ScaleX = 1;
            this.transform.ScaleY = 1;
            tempBmp.Render(
                this.mainImage,
                new TranslateTransform
                {
                    X = -point.X,
                    Y = -point.Y
                });
            // Render only queues the drawing; Invalidate makes the pixels appear in the bitmap.
            tempBmp.Invalidate();
            var popupControl = new SaveCaptureControl(tempBmp);
            popupControl.SaveComplete +=
                () =>
                {
                    this.BindImageGestureHandler();
                    this.xIsFromControl = true;
                };
            popupControl.Show();
        }

        private void BindImageGestureHandler()
        {

            this.gslImgGstListener.PinchStarted += this.OnPinchStarted;
            this.gslImgGstListener.PinchDelta += this.OnPinchDelta;
            this.gslImgGstListener.DragDelta += this.GestureListener_DragDelta;
            this.gslImgGstListener.Tap += this.GslImgGstListenerOnTap;
        }

        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            this.xInitialScale = this.transform.ScaleX;
        }

        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            // ScaleY also uses the start value taken from ScaleX, so both axes stay equal; a start
            // of 1.5 and a ratio of 2 give 3.
            this.transform.ScaleX = this.xInitialScale * e.DistanceRatio;
            this.transform.ScaleY = this.xInitialScale * e.DistanceRatio;
        }

        private void GestureListener_DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            // Drag changes add up, so TranslateX and TranslateY hold the total offset that the tap
            // check compares with the frame corner.
            this.transform.TranslateX += e.HorizontalChange;
            this.transform.TranslateY += e.VerticalChange;
        }
    }
}
