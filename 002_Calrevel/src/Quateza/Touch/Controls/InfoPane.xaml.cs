using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class InfoPane : UserControl
    {
        public InfoPane()
        {
            InitializeComponent();
        }
    }
}
