/*
 * Captures the whiteboard image and returns it to the caller as a byte array.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetWhiteBoardImage : ServerCommandBase<byte[]>
    {
        public static ServerResponse<byte[]> Execute(IWhiteboard whiteboard, String message)
        {
            try
            {
                var response = new ServerResponse<byte[]>();
                response.Success = true;

                var bitmap = whiteboard.GetWhiteboardImage();
                // With no image, the response still reports success but Response stays null.
                // Otherwise ImageConverter serializes the image to bytes, and the as cast yields
                // null if the result is not a byte array.
                if (bitmap != null)
                {
                    var imageConverter = new System.Drawing.ImageConverter();
                    response.Response = imageConverter.ConvertTo(bitmap, typeof (byte[])) as byte[];
                }

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
