using System.Windows.Controls;

namespace Calrevel.Quateza.Touch.Controls
{
    public partial class SourceList : UserControl
    {
        public SourceList()
        {
            InitializeComponent();
        }
    }
}
