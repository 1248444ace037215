/*
 * Takes still images for WPF. It can grab a rectangle of the physical screen through GDI+ or
 * render one element through RenderTargetBitmap, and it can convert the result to a JPEG-backed
 * System.Drawing.Bitmap. Both capture methods can hide or flash an element around the grab. They
 * pump the dispatcher through WaitForPriority so that visibility changes are drawn before the next
 * step, so they must run on the UI thread. Failures are swallowed and the methods return null.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Calrevel.Quateza.Utilities
{
    public static class ImageCapture
    {
        /// <summary>
        /// Frees the GDI bitmap handle made by GetHbitmap, which the garbage collector does not
        /// release.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// x and y are screen pixels. A zero or negative width or height makes the Bitmap
        /// constructor throw, which the empty catch turns into a null result.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CaptureScreen(int x, int y, int width, int height, UIElement elementToHide = null, UIElement flashElement = null)
        {
            // The element is hidden and the dispatcher is pumped down to Background priority, so
            // the layout and render passes run first. The 50 ms sleep then gives the compositor
            // time to update the screen before pixels are copied.
            if (elementToHide != null)
            {
                elementToHide.Visibility = Visibility.Hidden;
                WaitForPriority(DispatcherPriority.Background);
                Thread.Sleep(50);
            }

            System.Windows.Media.Imaging.BitmapSource source = null;
            try
            {
                using (Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Copies the screen rectangle starting at (x, y) into the bitmap's
                        // top-left corner.
                        g.CopyFromScreen(x, y, 0, 0, bmp.Size);
                        // Freed in the finally below even if conversion throws, so a failed
                        // capture does not leak the handle.
                        IntPtr hBitmap = bmp.GetHbitmap();
                        try
                        {
                            source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                hBitmap,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                        }
                        finally
                        {
                            DeleteObject(hBitmap);
                        }
                    }
                }
            }
            catch { }
            finally 
            {
                // Runs on success or failure, so a hidden element is always shown again.
                if (elementToHide != null)
                    elementToHide.Visibility = Visibility.Visible;
            }

            // Shows the flash element for about 150 ms after capture, then collapses it, so it
            // never appears in the image.
            if (flashElement != null)
            {
                flashElement.Visibility = Visibility.Visible;
                WaitForPriority(DispatcherPriority.Background);
                Thread.Sleep(150);
                flashElement.Visibility = Visibility.Collapsed;
            }
            
            return source;
        }

        public static System.Windows.Media.Imaging.BitmapSource CaptureCanvas(FrameworkElement element, UIElement flashElement = null)
        {
            System.Windows.Media.Imaging.BitmapSource source = null;

            try
            {
                // Width and height are truncated to whole pixels at 96 DPI. An element with zero
                // ActualWidth or ActualHeight makes this throw, which the catch turns into null.
                var snapshot = new System.Windows.Media.Imaging.RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                snapshot.Render(element);
                source = snapshot;
            }
            catch { }

            if (flashElement != null)
            {
                flashElement.Visibility = Visibility.Visible;
                WaitForPriority(DispatcherPriority.Background);
                Thread.Sleep(150);
                flashElement.Visibility = Visibility.Collapsed;
            }
            
            return source;
        }

        /// <summary>
        /// Queues a callback at the given priority and runs a nested dispatcher loop until it
        /// fires. Work at higher priority, such as rendering, is processed first. If the frame ends
        /// before the callback runs, the queued operation is aborted so it cannot fire later.
        /// </summary>
        private static void WaitForPriority(DispatcherPriority priority)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperation exitFrameOperation = Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(ExitFrameOperation), frame);
            Dispatcher.PushFrame(frame);
            if (exitFrameOperation.Status != DispatcherOperationStatus.Completed)
            {
                exitFrameOperation.Abort();
            }
        }

        /// <summary>
        /// Setting Continue to false makes the PushFrame call in WaitForPriority return.
        /// </summary>
        private static object ExitFrameOperation(object obj)
        {
            ((DispatcherFrame)obj).Continue = false;
            return null;
        }

        /// <summary>
        /// Encodes the source as a JPEG at quality 75, so the returned Bitmap is lossy. The Bitmap
        /// reads from the memory stream, and GDI+ needs that stream open for the bitmap's lifetime,
        /// so the stream must not be disposed here.
        /// </summary>
        public static System.Drawing.Bitmap GetBitmapFromSource(System.Windows.Media.Imaging.BitmapSource source)
        {
            MemoryStream memoryStream = new MemoryStream();

            System.Windows.Media.Imaging.JpegBitmapEncoder jpegBitmapEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
            jpegBitmapEncoder.QualityLevel = 75;
            jpegBitmapEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            jpegBitmapEncoder.Save(memoryStream);

            return new System.Drawing.Bitmap(memoryStream);
        }
    }
}
