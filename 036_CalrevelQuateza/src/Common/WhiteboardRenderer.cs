using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Threading;
using System.Windows;

namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// This is a STA thread class for rendering WhiteboardDrawCommands into images
    /// </summary>
    public static class WhiteboardRenderer
    {
        /// <summary>
        /// WPF ink and rendering need an STA thread, so the work runs on a new one and the caller
        /// blocks until it finishes. Returns a JPEG-encoded image.
        /// </summary>
        public static System.Drawing.Bitmap RenderToBitmap(IEnumerable<Fix.Jalvera.Quateza.Common.WhiteBoardDraw> drawCommands, int width, int height)
        {
            //The Whiteboard Writer is an InkCanvas.  We can use an ink canvas in a sta thread and render it to an image.
            var ms = new MemoryStream();
            Exception workerError = null;
            ThreadStart work = () =>
            {
                // Commands are applied in list order, so an erase only affects strokes added
                // before it.
                var whiteboardWriter = new InkCanvas();
                byte[] background = null;
                foreach (var drawCommand in drawCommands)
                {
                    //Scale from the canvas the command was drawn on to the target size
                    double scaleX = 1;
                    double scaleY = 1;
                    // Maps the command's own canvas onto the target size. For example, a 1280x720
                    // canvas rendered at 1920x1080 gives a scale of 1.5 on each axis.
                    if (width != drawCommand.CanvasWidth || height != drawCommand.CanvasHeight)
                    {
                        scaleX = width / (double)drawCommand.CanvasWidth;
                        scaleY = height / (double)drawCommand.CanvasHeight;
                    }

                    if (drawCommand.ImageCommand)
                    {
                        //Keep the latest background image for the render
                        background = drawCommand.BackgroundImage;
                    }
                    else if(drawCommand.IsErase)
                    {
                        //Erase the strokes hit by the erase points
                        List<Point> erasePoints = new List<Point>();
                        foreach (var drawCommandPoint in drawCommand.Points)
                        {
                            erasePoints.Add(new Point(drawCommandPoint.X * scaleX, drawCommandPoint.Y * scaleY));
                        }
                        // The eraser is a circle whose diameter is the command's pen thickness.
                        var eraseShape = new EllipseStylusShape(drawCommand.PenThickness, drawCommand.PenThickness);

                        //Find all strokes that intersect
                        var erasedStrokes = whiteboardWriter.Strokes.HitTest(erasePoints, eraseShape);

                        //Get the results of the erase
                        var eraseResults = new List<StrokeCollection>();
                        foreach (var erasedStroke in erasedStrokes)
                        {
                            // The leftover pieces are computed before the hit strokes are removed,
                            // so the parts outside the eraser survive as new strokes.
                            eraseResults.Add(erasedStroke.GetEraseResult(erasePoints, eraseShape));
                        }

                        //Remove the strokes and add the results
                        whiteboardWriter.Strokes.Remove(erasedStrokes);

                        //Add the results of the erase back on
                        foreach (var eraseResult in eraseResults)
                        {
                            whiteboardWriter.Strokes.Add(eraseResult);
                        }
                    }
                    else
                    {
                        //Construct an InkStroke from the whiteboard Draw command
                        var stylusPoints = new StylusPointCollection();
                        foreach (var point in drawCommand.Points)
                        {
                            stylusPoints.Add(new StylusPoint(point.X, point.Y));
                        }
                        Stroke newStroke;
                        //Scale if necessary
                        if (scaleX != 1 || scaleY != 1)
                            newStroke = new Stroke(Interpolate(stylusPoints, scaleX, scaleY));
                        else
                            newStroke = new Stroke(stylusPoints);
                        // Accepts a colour with or without a leading '#', so "FF0000" becomes
                        // "#FF0000". An unparseable string throws.
                        string color = drawCommand.Color.StartsWith("#") ? drawCommand.Color : "#" + drawCommand.Color;
                        newStroke.DrawingAttributes.Color = (Color) ColorConverter.ConvertFromString(color);
                        newStroke.DrawingAttributes.Width = drawCommand.PenThickness;
                        newStroke.DrawingAttributes.Height = drawCommand.PenThickness;
                        newStroke.DrawingAttributes.StylusTip = StylusTip.Ellipse;
                        //Add it to the canvas
                        whiteboardWriter.Strokes.Add(newStroke);
                    }
                }

                //Create a Render Target Bitmap
                var renderBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

                //Create a rectangle the size of the bitmap - fill it with white first
                var rect = new Rectangle { Width = width, Height = height, Fill = new SolidColorBrush(Colors.White) };
                // These elements are never hosted in a window, so Arrange is what gives them a
                // size before Render.
                rect.Arrange(new Rect(new System.Windows.Size(width, height)));
                // Layers are drawn bottom to top: white fill, then the background image, then the
                // ink.
                renderBitmap.Render(rect);

                //if there's a background image then create an image
                if (background != null)
                {
                    var src = new BitmapImage();
                    src.BeginInit();
                    src.StreamSource = new MemoryStream(background);
                    // OnLoad decodes the image fully during EndInit, so the byte stream is not
                    // read afterwards.
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.EndInit();
                    var image = new System.Windows.Controls.Image();
                    // A larger image is shrunk to fit with its aspect ratio kept, for example
                    // 2560x1440 into 1920x1080 at 0.75. A smaller one keeps its native size.
                    if (src.Width > width || src.Height > height)
                        image.Stretch = System.Windows.Media.Stretch.Uniform;
                    else
                        image.Stretch = Stretch.None;
                    image.Source = src;
                    image.Arrange(new Rect(new System.Windows.Size(width, height)));
                    renderBitmap.Render(image);
                }

                //Render the Whiteboard Canvas
                renderBitmap.Render(whiteboardWriter);

                //Create an Encoder, add the bitmap to it and save it to the memorystream
                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                encoder.Save(ms);
            };
            // An exception on the worker is handed to the caller after Join instead of ending the process.
            var t = new Thread(() => { try { work(); } catch (Exception ex) { workerError = ex; } });

            //Set it to a single threaded apartment so that it can use the dispatcher to create the image.
            t.SetApartmentState(ApartmentState.STA);
            //Kick off the thread
            t.Start();
            //Wait
            t.Join();
            if (workerError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(workerError).Throw();

            //Create a bitmap from the memory stream here
            var newBitmap = new System.Drawing.Bitmap(ms);
            //Return the newly minted Drawing.Bitmap from the thread
            return newBitmap;
        }

        /// <summary>
        /// Scales about the origin, so (100, 50) at 1.5 becomes (150, 75). Only X and Y are carried
        /// over.
        /// </summary>
        private static StylusPointCollection Interpolate(StylusPointCollection points, double scaleX, double scaleY)
        {
            var scale = new ScaleTransform(scaleX, scaleY);
            var scaledPoints = new StylusPointCollection();
            foreach (var p in points)
            {
                var transformedPoint = scale.Transform(p.ToPoint());
                scaledPoints.Add(new StylusPoint(transformedPoint.X, transformedPoint.Y));
            }
            return scaledPoints;
        }
    }
}
