using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class SourceMenu : UserControl
    {
        public SourceMenu()
        {
            InitializeComponent();
        }
    }
}
