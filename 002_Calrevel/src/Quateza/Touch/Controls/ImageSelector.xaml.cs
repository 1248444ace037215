using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class ImageSelector : UserControl
    {
        public ImageSelector()
        {
            InitializeComponent();
        }
    }
}
