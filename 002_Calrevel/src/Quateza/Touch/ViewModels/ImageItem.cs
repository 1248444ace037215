/*
 * Pairs a BitmapImage with a string Id, both set through public properties.
 */
using System.Windows.Media.Imaging;
namespace Calrevel.Quateza.Touch.ViewModels
{
    public class ImageItem
    {
        public string Id { get; set; }

        public BitmapImage Data { get; set; }

        public ImageItem() { }
    }
}
